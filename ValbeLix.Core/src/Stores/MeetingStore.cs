using System.Net;
using System.Text.Json;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Stores;

/// <summary>
/// The user's meetings, from two homes: the account's <c>meetings</c> table, and the meetings kept
/// on this PC (<see cref="LocalMeetingRepository"/>: private offline mode and local Granola
/// imports). A meeting's home follows <see cref="LocalMeetingRepository.IsLocal"/>.
/// </summary>
public sealed class MeetingStore
{
    /// <summary>A cloud save with no answer within this time is queued, not failed.</summary>
    static readonly TimeSpan SaveTimeout = TimeSpan.FromSeconds(30);
    static readonly TimeSpan AnalysisTimeout = TimeSpan.FromMinutes(5);

    static readonly string FullListQuery =
        "?select=" + string.Join(",", Meeting.ListBaseColumns.Concat(Meeting.ListOptionalColumns)) + "&order=created_at.desc";
    static readonly string BaseListQuery =
        "?select=" + string.Join(",", Meeting.ListBaseColumns) + "&order=created_at.desc";

    readonly object _lock = new();
    readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    private readonly SupabaseClient _client;
    private readonly LocalMeetingAI _localAI;
    List<Meeting> _meetings = [];
    readonly Dictionary<Guid, string> _preparingStages = new();

    public MeetingStore(SupabaseClient client, LocalMeetingAI localAI)
    {
        _client = client;
        _localAI = localAI;
    }

    /// <summary>Newest first; a snapshot copied under the lock.</summary>
    public IReadOnlyList<Meeting> Meetings { get { lock (_lock) return [.. _meetings]; } }

    public event Action? Changed;

    // ---- List ----

    /// <summary>
    /// Lists the meetings on this PC, plus the account's rows while signed in. When the backend
    /// rejects the optional analysis columns, the list is read with the base columns alone.
    /// </summary>
    public async Task FetchMeetingsAsync(CancellationToken ct = default)
    {
        var meetings = LocalMeetingRepository.LoadAll().ToList();
        try
        {
            if (_client.IsSignedIn)
            {
                List<Meeting> rows;
                try
                {
                    rows = await _client.SelectAsync<Meeting>("meetings", FullListQuery, ct).ConfigureAwait(false);
                }
                catch (SupabaseHttpException ex) when (ex.HttpStatusCode == HttpStatusCode.BadRequest)
                {
                    rows = await _client.SelectAsync<Meeting>("meetings", BaseListQuery, ct).ConfigureAwait(false);
                }
                meetings.RemoveAll(local => rows.Any(row => row.Id == local.Id));
                meetings.AddRange(rows.Select(ProcessingRecoveryStore.WithRecoveryFields));
                // Recovery entries of this account's meetings that are gone are dropped; the ones
                // written since the app started (recordings still being processed) stay.
                ProcessingRecoveryStore.Prune(rows.Select(row => row.Id), SignedInUserId(), _startedAt);
            }
            lock (_lock) _meetings = [.. meetings.OrderByDescending(m => m.CreatedAt ?? DateTimeOffset.MinValue)];
            Changed?.Invoke();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "MeetingStore.FetchMeetingsAsync");
            // The meetings on this PC are listed even when the account cannot be read; the account
            // meetings listed before stay.
            lock (_lock) _meetings = [.. meetings.Where(LocalMeetingRepository.IsLocal).Concat(_meetings.Where(m => !LocalMeetingRepository.IsLocal(m)))
                .OrderByDescending(m => m.CreatedAt ?? DateTimeOffset.MinValue)];
            Changed?.Invoke();
            throw;
        }
    }

    // ---- Create / save ----

    /// <summary>
    /// Builds a meeting and saves it. A local <paramref name="source"/> (windows-local, granola)
    /// keeps it on this PC; any other source saves it to the signed-in account, with the columns
    /// the meeting model does not hold sent beside it.
    /// </summary>
    public Task<Meeting> CreateMeetingAsync(
        string title,
        string transcript,
        IReadOnlyList<TranscriptSegment>? transcriptSegments,
        double scheduledDurationSeconds,
        string? provider,
        string? model,
        string? summary,
        string notes,
        List<string>? attendees,
        DateTimeOffset? finishedAt,
        DateTimeOffset? scheduledStartedAt,
        string? googleEventId,
        string source,
        bool? isArchived,
        string? transcriptionEngine,
        string? speakerLabels,
        double? audioDurationSeconds,
        bool? audioUploadPending,
        string? audioUploadLastError,
        DateTimeOffset? localAnalysisPendingAt,
        string? audioFileName = null,
        string? micAudioFileName = null,
        List<string>? manualPersonEmails = null,
        CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        var meeting = new Meeting
        {
            Id = Guid.NewGuid(),
            UserId = LocalMeetingRepository.LocalUserId,
            Title = title,
            Transcript = transcript,
            Summary = summary,
            TimestampedTranscript = transcriptSegments is { Count: > 0 }
                ? JsonSerializer.SerializeToElement(transcriptSegments, SupabaseClient.JsonOptions) : null,
            Duration = audioDurationSeconds ?? scheduledDurationSeconds,
            Notes = notes,
            Source = source,
            Attendees = attendees is { Count: > 0 }
                ? JsonSerializer.SerializeToElement(attendees, SupabaseClient.JsonOptions) : null,
            ScheduledStart = scheduledStartedAt,
            ScheduledEnd = scheduledStartedAt?.AddSeconds(scheduledDurationSeconds),
            CalendarEventId = googleEventId,
            AudioFileName = audioFileName,
            MicAudioFileName = micAudioFileName,
            ManualPersonEmails = manualPersonEmails,
            CreatedAt = finishedAt ?? now,
            UpdatedAt = now,
        };
        // The user id is only needed for the account's table; local meetings keep the empty one.
        if (!LocalMeetingRepository.IsLocal(meeting)) meeting.UserId = SignedInUserId();

        var columns = new Dictionary<string, object?>
        {
            ["provider"] = provider,
            ["model"] = model,
            ["is_archived"] = isArchived,
            ["transcription_engine"] = transcriptionEngine,
            ["speaker_labels"] = speakerLabels,
            ["audio_upload_pending"] = audioUploadPending,
            ["audio_upload_last_error"] = audioUploadLastError,
            ["local_analysis_pending_at"] = localAnalysisPendingAt,
        };
        return SaveAsync(meeting, columns, ct);
    }

    /// <summary>
    /// Writes a meeting to its home and into the list. A cloud save is an upsert on the id, so a
    /// queued save can be sent again safely; a save whose answer is lost (no answer in time, a
    /// dropped connection, a 5xx) is queued in <see cref="PendingMeetingUploads"/> and reported
    /// with <see cref="MeetingSaveQueuedException"/>. A success takes the meeting off that queue.
    /// </summary>
    public Task<Meeting> SaveMeetingAsync(Meeting meeting, CancellationToken ct = default) =>
        SaveAsync(meeting, null, ct);

    private async Task<Meeting> SaveAsync(Meeting meeting, Dictionary<string, object?>? columns, CancellationToken ct)
    {
        if (LocalMeetingRepository.IsLocal(meeting))
        {
            LocalMeetingRepository.Save(meeting);
        }
        else
        {
            var row = JsonSerializer.SerializeToElement(meeting, SupabaseClient.JsonOptions)
                .EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value);
            foreach (var (name, value) in columns ?? []) row[name] = value;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(SaveTimeout);
            try
            {
                await _client.UpsertAsync("meetings", new[] { row }, "id", ct: timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (AnswerLost(ex, ct))
            {
                PendingMeetingUploads.Save(meeting);
                ErrorReporter.Capture(ex, "MeetingStore.SaveMeetingAsync");
                throw new MeetingSaveQueuedException(
                    "The connection dropped while saving. The meeting is kept on this PC and uploads when you are back online.",
                    meeting, ex);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                ErrorReporter.Capture(ex, "MeetingStore.SaveMeetingAsync");
                throw;
            }
            PendingMeetingUploads.Remove(meeting.Id);
        }
        Put(meeting);
        return meeting;
    }

    /// <summary>
    /// True when the save may or may not have reached the backend: a timeout (not the caller's
    /// cancellation), a transport failure, or a server-side 5xx. A 4xx is a definite refusal.
    /// </summary>
    static bool AnswerLost(Exception ex, CancellationToken ct) => ex switch
    {
        OperationCanceledException => !ct.IsCancellationRequested,
        SupabaseHttpException http => (int)http.HttpStatusCode >= 500,
        HttpRequestException => true,
        _ => false,
    };

    // ---- Delete ----

    public async Task DeleteMeetingAsync(Guid meetingId, CancellationToken ct = default)
    {
        var meeting = Find(meetingId);
        if (meeting is not null && !LocalMeetingRepository.IsLocal(meeting))
        {
            try
            {
                await _client.DeleteAsync("meetings", $"?id=eq.{meetingId}", ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                ErrorReporter.Capture(ex, "MeetingStore.DeleteMeetingAsync");
                throw;
            }
        }
        else
        {
            LocalMeetingRepository.Delete(meetingId);
        }
        // A queued save of a deleted meeting must not bring it back.
        PendingMeetingUploads.Remove(meetingId);
        lock (_lock) _meetings.RemoveAll(m => m.Id == meetingId);
        Changed?.Invoke();
    }

    // ---- Analysis ----

    /// <summary>
    /// A meeting can be analyzed when it has a transcript, and a meeting on this PC only while
    /// private generation is ready (its row is not in the account for the backend to analyze).
    /// </summary>
    public static bool CanRunChapterAnalysis(Meeting meeting) =>
        meeting.CanGenerateInsights &&
        (!LocalMeetingRepository.IsLocal(meeting) || LocalAISettings.IsLocalGenerationReady);

    /// <summary>The stage text the preparing screen shows for a meeting, or null.</summary>
    public string? PreparingStage(Guid meetingId)
    {
        lock (_lock) return _preparingStages.GetValueOrDefault(meetingId);
    }

    /// <summary>Sets the stage text; null clears it.</summary>
    public void SetPreparingStage(Guid meetingId, string? stage)
    {
        lock (_lock)
        {
            if (stage is null) _preparingStages.Remove(meetingId);
            else _preparingStages[meetingId] = stage;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// A meeting on this PC is analyzed by the private model (with the account's known people and
    /// the linked job's <paramref name="jobContext"/> as context) and the insights are stored on it; an account meeting is analyzed by the
    /// backend's <c>meeting-analyze</c> function, and its row is read back.
    /// </summary>
    public async Task RunMeetingAnalysisAsync(Guid meetingId, string locale, object? jobContext = null, CancellationToken ct = default)
    {
        var meeting = Find(meetingId) ?? LocalMeetingRepository.Load(meetingId);
        if (meeting is not null && LocalMeetingRepository.IsLocal(meeting))
        {
            await RunLocalAnalysisAsync(meeting, locale, jobContext, ct).ConfigureAwait(false);
            return;
        }

        try
        {
            await _client.InvokeLongAsync("meeting-analyze",
                new Dictionary<string, object?> { ["meetingId"] = meetingId, ["locale"] = locale },
                AnalysisTimeout, ct).ConfigureAwait(false);
            var rows = await _client.SelectAsync<Meeting>(
                "meetings", $"?select=*&id=eq.{meetingId}&limit=1", ct).ConfigureAwait(false);
            if (rows.FirstOrDefault() is { } row) Put(row);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorReporter.Capture(ex, "MeetingStore.RunMeetingAnalysisAsync");
            throw;
        }
    }

    private async Task RunLocalAnalysisAsync(Meeting meeting, string locale, object? jobContext, CancellationToken ct)
    {
        meeting.InsightsStatus = "analyzing";
        LocalMeetingRepository.Save(meeting);
        Put(meeting);
        // The private model's steps become the meeting's preparing stage while one is shown.
        Action<string> progress = message =>
        {
            if (message.Length > 0 && PreparingStage(meeting.Id) is not null) SetPreparingStage(meeting.Id, message.TrimEnd('…'));
        };
        _localAI.Progress += progress;
        try
        {
            var people = await KnownPeopleAsync(ct).ConfigureAwait(false);
            var result = await _localAI.GenerateInsightsAsync(meeting, people, jobContext, locale, ct).ConfigureAwait(false);
            meeting.Insights = result.Insights;
            meeting.MeetingType = result.MeetingType;
            meeting.MeetingRole = result.MeetingRole;
            meeting.InsightsStatus = "ready";
        }
        catch (Exception ex)
        {
            meeting.InsightsStatus = "failed";
            if (ex is not OperationCanceledException) ErrorReporter.Capture(ex, "MeetingStore.RunMeetingAnalysisAsync");
            throw;
        }
        finally
        {
            _localAI.Progress -= progress;
            meeting.UpdatedAt = DateTimeOffset.UtcNow;
            LocalMeetingRepository.Save(meeting);
            Put(meeting);
        }
    }

    /// <summary>
    /// The account's people while signed in, else none. A failed read leaves the analysis without
    /// them rather than failing it.
    /// </summary>
    private async Task<List<Person>?> KnownPeopleAsync(CancellationToken ct)
    {
        if (!_client.IsSignedIn) return null;
        try
        {
            return await _client.SelectAsync<Person>("people", "?select=*&order=display_name.asc", ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorReporter.Capture(ex, "MeetingStore.KnownPeopleAsync");
            return null;
        }
    }

    // ---- The meeting page ----

    /// <summary>
    /// Reads one account meeting whole (the list leaves out its analysis) and puts it in the list.
    /// A meeting on this PC is whole already. Null when there is no such meeting.
    /// </summary>
    public async Task<Meeting?> FetchMeetingAsync(Guid meetingId, CancellationToken ct = default)
    {
        if (Find(meetingId) is { } listed && LocalMeetingRepository.IsLocal(listed)) return listed;
        var rows = await _client.SelectAsync<Meeting>(
            "meetings", $"?select=*&id=eq.{meetingId}&limit=1", ct).ConfigureAwait(false);
        if (rows.FirstOrDefault() is not { } row) return null;
        Put(ProcessingRecoveryStore.WithRecoveryFields(row));
        return row;
    }

    public Task RenameMeetingAsync(Guid meetingId, string title, CancellationToken ct = default) =>
        UpdateAsync(meetingId, new() { ["title"] = title }, m => m.Title = title, ct);

    /// <summary>Sets who was in the meeting: the people added by hand and the attendee strings.</summary>
    public Task UpdatePeopleAsync(Guid meetingId, List<string> manualPersonEmails, List<string> attendees, CancellationToken ct = default)
    {
        var attendeesJson = JsonSerializer.SerializeToElement(attendees, SupabaseClient.JsonOptions);
        return UpdateAsync(meetingId, new() { ["manual_person_emails"] = manualPersonEmails, ["attendees"] = attendees },
            m => { m.ManualPersonEmails = manualPersonEmails; m.Attendees = attendeesJson; }, ct);
    }

    /// <summary>Links the meeting to a job; null unlinks it.</summary>
    public Task LinkJobAsync(Guid meetingId, Guid? jobId, CancellationToken ct = default) =>
        UpdateAsync(meetingId, new() { ["job_id"] = jobId }, m => m.JobId = jobId, ct);

    /// <summary>
    /// Keeps a meeting the analysis found nothing to coach in: the "unanalyzable" marker leaves
    /// its analysis, so the meeting reads as an ordinary one with its notes and transcript. A listed
    /// row without its analysis is read whole first.
    /// </summary>
    public async Task KeepMeetingAsync(Guid meetingId, CancellationToken ct = default)
    {
        var meeting = Find(meetingId) is { MeetingAnalysisJson: not null } listed ? listed : await FetchMeetingAsync(meetingId, ct).ConfigureAwait(false);
        if (meeting?.MeetingAnalysisJson is not { ValueKind: JsonValueKind.Object } analysis) return;
        var kept = JsonSerializer.SerializeToElement(analysis.EnumerateObject()
            .Where(p => p.Name != "unanalyzable").ToDictionary(p => p.Name, p => p.Value));
        await UpdateAsync(meetingId, new() { ["meeting_analysis"] = kept }, m => m.MeetingAnalysisJson = kept, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a recording's voice measurements and clips (<see cref="VoicePayload"/>, null when
    /// the microphone track is not on this PC) to the backend's voice analysis, then reads the
    /// meeting back with its result. Meetings on this PC are not in the account to analyze.
    /// </summary>
    public async Task<VoiceAnalysisResult> RunVoiceAnalysisAsync(Guid meetingId, VoicePayload? payload, CancellationToken ct = default)
    {
        if (Find(meetingId) is { } listed && LocalMeetingRepository.IsLocal(listed)) return VoiceAnalysisResult.OfflineMeeting;
        if (payload is null) return VoiceAnalysisResult.NoMicRecording;
        if (payload.Measurements.Series.YouDb.All(db => db is null)) return VoiceAnalysisResult.SilentAudio;
        if (payload.Clips.Count == 0) return VoiceAnalysisResult.NoMoments;
        try
        {
            await _client.InvokeLongAsync("meeting-voice-analyze", new Dictionary<string, object?>
            {
                ["meetingId"] = meetingId,
                ["measurements"] = payload.Measurements,
                ["clips"] = payload.Clips,
            }, AnalysisTimeout, ct).ConfigureAwait(false);
            await FetchMeetingAsync(meetingId, ct).ConfigureAwait(false);
            return VoiceAnalysisResult.Ready;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            ErrorReporter.Capture(ex, "MeetingStore.RunVoiceAnalysisAsync");
            return VoiceAnalysisResult.Failed;
        }
    }

    /// <summary>
    /// Changes some columns of one listed meeting: a meeting on this PC is changed and saved in
    /// place; an account meeting is patched, and the row the backend returns replaces the listed one.
    /// </summary>
    private async Task UpdateAsync(Guid meetingId, Dictionary<string, object?> patch, Action<Meeting> apply, CancellationToken ct)
    {
        var meeting = Find(meetingId) ?? throw new InvalidOperationException("The meeting is not in the list");
        if (LocalMeetingRepository.IsLocal(meeting))
        {
            apply(meeting);
            meeting.UpdatedAt = DateTimeOffset.UtcNow;
            LocalMeetingRepository.Save(meeting);
            Put(meeting);
            return;
        }
        try
        {
            var rows = await _client.UpdateAsync<Meeting>("meetings", $"?id=eq.{meetingId}", patch, ct).ConfigureAwait(false);
            if (rows.FirstOrDefault() is { } row) Put(row);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorReporter.Capture(ex, "MeetingStore.UpdateAsync");
            throw;
        }
    }

    // ---- Granola ----

    /// <summary>
    /// Imports the Granola notes not yet among the meetings. In cloud mode, signed in, they belong to
    /// the account and are saved to its table like recorded ones; otherwise they stay on this PC, as
    /// the importer builds them (no user id, source granola). Repaired local meetings are saved again.
    /// A note whose save fails is counted as failed; a queued save counts as imported.
    /// </summary>
    public async Task<GranolaImporter.ImportResult> ImportFromGranolaAsync(
        GranolaImporter granola, Action<string> status, CancellationToken ct = default)
    {
        var result = await granola.ImportNewAsync(Meetings, status, ct).ConfigureAwait(false);
        foreach (var meeting in result.Repaired) await SaveMeetingAsync(meeting, ct).ConfigureAwait(false);
        foreach (var meeting in result.Imported.ToList())
        {
            if (!LocalAISettings.IsOfflineMode && _client.IsSignedIn) meeting.UserId = SignedInUserId();
            try { await SaveMeetingAsync(meeting, ct).ConfigureAwait(false); }
            catch (MeetingSaveQueuedException) { }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                result.Imported.Remove(meeting);
                result.Failed++;
            }
        }
        return result;
    }

    public void Clear()
    {
        lock (_lock) { _meetings = []; _preparingStages.Clear(); }
        Changed?.Invoke();
    }

    // ---- Helpers ----

    private Meeting? Find(Guid meetingId)
    {
        lock (_lock) return _meetings.FirstOrDefault(m => m.Id == meetingId);
    }

    /// <summary>Replaces the listed meeting with the same id, or adds it, keeping newest first.</summary>
    private void Put(Meeting meeting)
    {
        lock (_lock)
        {
            _meetings.RemoveAll(m => m.Id == meeting.Id);
            _meetings.Add(meeting);
            _meetings = [.. _meetings.OrderByDescending(m => m.CreatedAt ?? DateTimeOffset.MinValue)];
        }
        Changed?.Invoke();
    }

    private Guid SignedInUserId()
    {
        var session = _client.Session ?? throw new InvalidOperationException("Not signed in");
        return Guid.Parse(session.UserId);
    }
}
