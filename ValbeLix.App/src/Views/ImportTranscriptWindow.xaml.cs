/*
 * Takes a pasted transcript and saves it as a meeting, first filling in a title and summary from
 * the local model in offline mode or from backend functions otherwise. A missing title or summary
 * does not block the save: the title falls back to a dated default, and summary errors are
 * ignored. After saving, analysis runs on a background task only when a summary exists, and the
 * window then navigates to the new meeting and closes. A queued save or any other failure keeps
 * the window open and reports it in the status text.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ValbeLix.App.Services;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;
using ValbeLix.Core.Stores;

namespace ValbeLix.App.Views;

/// <summary>
/// Paste a transcript as plain text; the backend turns it into a saved meeting
/// (same summary + analytics path as a recorded meeting).
/// </summary>
public partial class ImportTranscriptWindow : Window
{
    private readonly AppServices _services;

    public ImportTranscriptWindow(AppServices services)
    {
        _services = services;
        InitializeComponent();
        TranscriptBox.Focus();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Shows the placeholder only while the box is empty, so whitespace alone hides it.
    /// </summary>
    private void OnTranscriptChanged(object sender, TextChangedEventArgs e) =>
        TranscriptPlaceholder.Visibility = string.IsNullOrEmpty(TranscriptBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;

    private async void OnImport(object sender, RoutedEventArgs e)
    {
        var title = TitleBox.Text.Trim();
        var transcript = TranscriptBox.Text.Trim();
        // Only an empty transcript is rejected, and this happens before the button is disabled, so
        // the user can fix it and retry.
        if (transcript.Length == 0)
        {
            StatusText.Text = "Transcript is required.";
            return;
        }

        ImportButton.IsEnabled = false;
        BusySpinner.Visibility = Visibility.Visible;
        try
        {
            // Commas and newlines both separate attendees; a line like "Ana, Ben\nCy" gives three
            // names.
            var attendees = AttendeesBox.Text
                .Split([',', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Where(a => a.Length > 0)
                .ToList();
            var durationSeconds = EstimateDurationSeconds(transcript);

            if (title.Length == 0)
            {
                StatusText.Text = "Generating title…";
                title = await GenerateTitleAsync(transcript);
            }
            // Title generation returns "" on any failure, so this dated default covers both an
            // empty title box and a failed generation.
            if (title.Length == 0) title = "Imported meeting " + DateTime.Now.ToString("MMM d, yyyy");

            StatusText.Text = "Generating summary…";
            string? summary = null;
            try
            {
                // Local summarizing gets fifteen minutes and the backend call sixty seconds; when
                // the token fires, the summary stays null through the catch below.
                using var cts = new CancellationTokenSource(
                    LocalAISettings.IsOfflineMode
                        ? TimeSpan.FromMinutes(15)
                        : TimeSpan.FromSeconds(60));
                if (LocalAISettings.IsOfflineMode)
                {
                    summary = await _services.LocalAI.SummarizeAsync(
                        transcript,
                        NotesBox.Text.Trim(),
                        title,
                        attendees.Count > 0 ? attendees : null,
                        (int)Math.Ceiling(durationSeconds / 60.0),
                        cts.Token);
                }
                else
                {
                    var response = await _services.Supabase.InvokeAsync<object, JsonElement>(
                        "meeting-summarize",
                        new Dictionary<string, object?>
                        {
                            ["transcript"] = transcript,
                            ["notes"] = NotesBox.Text,
                            ["meetingTitle"] = title,
                            ["attendees"] = attendees,
                            ["scheduledDurationMinutes"] = (int)Math.Ceiling(durationSeconds / 60.0)
                        },
                        cts.Token);

                    if (response.ValueKind == JsonValueKind.Object
                        && response.TryGetProperty("summary", out var summaryEl))
                    {
                        summary = summaryEl.GetString();
                    }
                }
            }
            catch { /* summary is optional — save the transcript regardless */ }

            StatusText.Text = "Saving meeting…";
            var meeting = await _services.Meetings.CreateMeetingAsync(
                title: title,
                transcript: transcript,
                transcriptSegments: null,
                scheduledDurationSeconds: durationSeconds,
                provider: null,
                model: null,
                summary: summary,
                notes: NotesBox.Text.Trim(),
                attendees: attendees.Count > 0 ? attendees : null,
                finishedAt: null,
                scheduledStartedAt: null,
                googleEventId: null,
                source: LocalAISettings.IsOfflineMode ? LocalMeetingRepository.LocalSource : "manual",
                isArchived: null,
                transcriptionEngine: null,
                speakerLabels: null,
                audioDurationSeconds: null,
                audioUploadPending: null,
                audioUploadLastError: null,
                localAnalysisPendingAt: null);
            Analytics.Capture("meeting_created", new Dictionary<string, object?>
            {
                ["duration_seconds"] = (int)durationSeconds,
                ["has_transcript"] = true,
                ["has_notes"] = NotesBox.Text.Trim().Length > 0
            });

            var locale = CultureInfo.CurrentCulture.Name;
            // An empty name, as with the invariant culture, falls back to en-US for the analysis.
            if (string.IsNullOrEmpty(locale)) locale = "en-US";
            var hasSummary = !string.IsNullOrWhiteSpace(summary);
            var meetingStore = _services.Meetings;
            // The preparing stage is shown only when analysis will actually run and the store
            // reports that chapter analysis can run on this meeting.
            var prepares = hasSummary && MeetingStore.CanRunChapterAnalysis(meeting);
            if (prepares) meetingStore.SetPreparingStage(meeting.Id, "Building your coaching");
            // The analysis task is not awaited, so the window can close at once; it uses the
            // captured store and meeting id rather than window fields.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (hasSummary)
                        await meetingStore.RunMeetingAnalysisAsync(meeting.Id, locale);
                }
                catch (Exception ex)
                {
                    ErrorReporter.Capture(ex, "ImportTranscriptWindow.Analysis");
                }
                finally
                {
                    // The stage is cleared whether the analysis succeeds or throws, so the meeting
                    // does not stay stuck as preparing.
                    if (prepares) meetingStore.SetPreparingStage(meeting.Id, null);
                }
            });
            _services.Navigate?.Invoke($"meeting/{meeting.Id}");
            Close();
        }
        catch (MeetingSaveQueuedException queued)
        {
            StatusText.Text = queued.Message;
            BusySpinner.Visibility = Visibility.Collapsed;
            ImportButton.IsEnabled = false;
            CancelButton.Content = "Close";
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "ImportTranscriptWindow");
            // Local AI errors show their own message; every other error gets the generic
            // connection hint, and the button is enabled again for a retry.
            StatusText.Text = ex is LocalAIException
                ? "Import failed. " + ex.Message
                : "Import failed. Check your connection and try again.";
            BusySpinner.Visibility = Visibility.Collapsed;
            ImportButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns "" instead of throwing on a timeout, an error or a response with no string title,
    /// and the caller reads that as no title.
    /// </summary>
    private async Task<string> GenerateTitleAsync(string transcript)
    {
        try
        {
            using var cts = new CancellationTokenSource(
                LocalAISettings.IsOfflineMode
                    ? TimeSpan.FromMinutes(2)
                    : TimeSpan.FromSeconds(20));
            if (LocalAISettings.IsOfflineMode)
            {
                return await _services.LocalAI.GenerateTitleAsync(transcript, cts.Token);
            }
            var response = await _services.Supabase.InvokeAsync<object, JsonElement>(
                "meeting-title",
                new Dictionary<string, object?> { ["transcript"] = transcript },
                cts.Token);
            // Only a string "title" property on an object response counts; its trimmed text may
            // still be empty.
            return response.ValueKind == JsonValueKind.Object &&
                   response.TryGetProperty("title", out var t) &&
                   t.ValueKind == JsonValueKind.String
                ? t.GetString()?.Trim() ?? ""
                : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Estimate called length from word count (~150 spoken wpm), floored at a minute.</summary>
    private static double EstimateDurationSeconds(string transcript)
    {
        // A null separator splits on whitespace, and removing empty entries keeps runs of spaces
        // or newlines from adding words.
        var words = transcript.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        // At 150 words per minute, 300 words give 120 seconds, while 50 words give 20, which is
        // raised to the 60-second floor.
        return Math.Max(60, Math.Ceiling(words / 150.0 * 60.0));
    }
}
