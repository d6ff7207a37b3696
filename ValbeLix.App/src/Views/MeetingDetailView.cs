using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ValbeLix.App.Controls;
using ValbeLix.App.Services;
using ValbeLix.App.Views.MeetingPage;
using ValbeLix.Audio;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;
using ValbeLix.Core.Stores;

namespace ValbeLix.App.Views;

/// <summary>
/// The meeting page host: finds the meeting in <see cref="MeetingStore"/>, fills a
/// <see cref="MeetingPageContext"/> from it, the people and the jobs, and hands every page action
/// to the stores. It redraws whenever the meetings, people, jobs or practice sessions change.
/// </summary>
public sealed class MeetingDetailView : UserControl
{
    private readonly AppServices _services;
    private readonly Guid _meetingId;
    private readonly AudioPlayerControl _player = new() { Margin = new Thickness(32, 10, 32, 14) };
    private readonly ContentControl _pageHost = new() { Focusable = false };
    private readonly PrivateModeNotice _notice = new();
    private readonly StackPanel _privateRow = new();
    private readonly Action _changed;
    private MeetingPageView? _page;
    private Meeting? _whole;
    private string? _audioPath;
    private bool _fetched;

    // Work this page started and is still waiting on; the context shows each one.
    private bool _rerunning;
    private bool _voiceRunning;
    private bool _generating;
    private bool _kept;
    private string? _chapterError;
    private string? _practiceError;

    public MeetingDetailView(AppServices services, Guid meetingId)
    {
        _services = services;
        _meetingId = meetingId;

        _notice.Text = "Private mode is on. This meeting stays on this PC, and the coach chat is off.";
        _notice.ShowMcpLink(route => _services.Navigate?.Invoke(route));
        var ask = PageStyle.OutlinePill("Ask about this meeting", OpenLocalChat);
        ask.HorizontalAlignment = HorizontalAlignment.Left;
        _privateRow.Children.Add(_notice);
        _privateRow.Children.Add(ask);
        _privateRow.Margin = new Thickness(0, 0, 0, 20);

        var body = new StackPanel { Margin = new Thickness(32, 28, 32, 40), MaxWidth = 980 };
        body.Children.Add(_privateRow);
        body.Children.Add(_pageHost);

        var layout = new DockPanel { Background = PageStyle.Bg0 };
        DockPanel.SetDock(_player, Dock.Bottom);
        layout.Children.Add(_player);
        layout.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = layout;

        // The stores raise Changed off the UI thread, so every redraw goes through UiDispatch.
        _changed = () => UiDispatch.Run(Render);
        Loaded += (_, _) =>
        {
            _services.Meetings.Changed += _changed;
            _services.People.Changed += _changed;
            _services.Jobs.Changed += _changed;
            _services.Roleplay.Changed += _changed;
            Render();
            _ = LoadAsync();
        };
        Unloaded += (_, _) =>
        {
            _services.Meetings.Changed -= _changed;
            _services.People.Changed -= _changed;
            _services.Jobs.Changed -= _changed;
            _services.Roleplay.Changed -= _changed;
        };
    }

    /// <summary>
    /// The meeting as the page shows it. A list refresh replaces the whole row read for this page
    /// with one that lacks the analysis, so a row without it never takes the place of one with it.
    /// </summary>
    private Meeting? Meeting
    {
        get
        {
            var listed = _services.Meetings.Meetings.FirstOrDefault(m => m.Id == _meetingId);
            if (listed is null || listed.MeetingAnalysisJson is not null || _whole?.MeetingAnalysisJson is null)
                _whole = listed;
            return _whole;
        }
    }

    /// <summary>
    /// Fetches what the page draws from. Each fetch failing on its own leaves what is cached; the
    /// meeting's own failing is said, as the page would otherwise show it without its analysis.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            if (_services.Meetings.Meetings.All(m => m.Id != _meetingId)) await _services.Meetings.FetchMeetingsAsync();
            await _services.Meetings.FetchMeetingAsync(_meetingId);
        }
        catch { Warn("Could not load this meeting. Check your connection and open it again."); }
        _fetched = true;
        UiDispatch.Run(Render);
        try { await _services.People.FetchPeopleAsync(); } catch { }
        try { await _services.Jobs.FetchJobsAsync(); } catch { }
        try { await _services.Roleplay.FetchAsync(); } catch { }
    }

    private void Render()
    {
        _notice.Refresh();
        _privateRow.Visibility = LocalAISettings.IsOfflineMode && Meeting is { } onThisPc && LocalMeetingRepository.IsLocal(onThisPc)
            ? Visibility.Visible : Visibility.Collapsed;

        if (Meeting is not { } meeting)
        {
            _page = null;
            _player.Visibility = Visibility.Collapsed;
            _pageHost.Content = PageStyle.Text(_fetched ? "This meeting could not be found. It may have been deleted." : "Loading the meeting…",
                15, PageStyle.Fg3);
            return;
        }

        LoadAudio(meeting);
        var context = BuildContext(meeting);
        if (_page is null)
        {
            _page = new MeetingPageView(context, _player, BuildActions());
            _pageHost.Content = _page;
        }
        else
        {
            _page.Update(context);
        }
    }

    /// <summary>
    /// Points the player at the meeting's recording on this PC. A meeting with no local file
    /// gets an empty path, which fails at once and leaves the page without audio.
    /// </summary>
    private void LoadAudio(Meeting meeting)
    {
        var path = string.IsNullOrEmpty(meeting.AudioFileName) ? "" : Path.Combine(RecordingPaths.RecordingsDir, meeting.AudioFileName);
        if (!File.Exists(path)) path = "";
        if (_audioPath == path) return;
        _audioPath = path;
        _player.Load(path);
        _player.Visibility = path.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private MeetingPageContext BuildContext(Meeting meeting)
    {
        var analysis = meeting.Analysis ?? MeetingAnalysis.Placeholder();
        if (meeting.Analysis is null)
        {
            // No chaptered analysis yet: the page still shows the summary and the transcript.
            analysis.Summary = meeting.Summary;
            analysis.TranscriptText = meeting.Transcript;
            analysis.Duration = meeting.Duration ?? 0;
        }
        // Scenarios generated for this meeting live in the roleplay store until the analysis
        // carries its own list.
        var scenarios = MeetingScenarios();
        if (analysis.Practice is null && scenarios.Count > 0)
        {
            analysis.Practice = scenarios.Select(s => new PracticeScenario
            {
                Title = s.Title ?? "",
                Description = s.Description!,
                CharacterRole = s.CharacterRole!,
                Criteria = s.EvaluationCriteria!,
            }).ToList();
        }

        var known = _services.People.People;
        var attendees = Attendees(meeting);
        var people = new List<PopoverPerson>();
        foreach (var person in PeopleMatcher.Match(attendees, known)
                     .Concat((meeting.ManualPersonEmails ?? new List<string>())
                         .Select(email => known.FirstOrDefault(p => string.Equals(p.CanonicalId, email, StringComparison.OrdinalIgnoreCase)))
                         .OfType<Person>()))
        {
            if (people.All(p => p.Id != person.CanonicalId))
                people.Add(ToPopover(person));
        }
        var others = attendees
            .Where(a => PeopleMatcher.ExtractEmail(a) is not { } email || people.All(p => !string.Equals(p.Id, email, StringComparison.OrdinalIgnoreCase)))
            .Select(AttendeeName)
            .ToList();

        // Demo jobs are not real rows either, so none is offered to link.
        var jobs = _services.Jobs.IsShowingDemoData ? new List<PopoverJob>()
            : _services.Jobs.Jobs.Where(j => j.Status != "archived").Select(j => new PopoverJob(j.Id, JobName(j))).ToList();
        var job = _services.Jobs.JobWithId(meeting.JobId);
        var sessions = _services.Roleplay.Sessions;

        return new MeetingPageContext
        {
            Meeting = meeting,
            Analysis = analysis,
            Date = meeting.ScheduledStart ?? meeting.CreatedAt ?? DateTimeOffset.Now,
            Duration = meeting.Duration ?? analysis.Duration,
            Title = meeting.Title ?? "",
            People = people,
            OtherAttendees = others,
            // Demo people are not real rows, and the manual list keeps emails, so only real people
            // with an email can be added.
            Candidates = _services.People.IsShowingDemoData ? Array.Empty<PopoverPerson>()
                : known.Where(p => PeopleMatcher.ExtractEmail(p.CanonicalId) != null).Select(ToPopover).ToList(),
            Jobs = jobs,
            JobName = job is null ? null : JobName(job),
            // An analysis the store is running (after an import, say) shows the same as a rerun.
            IsAnalyzing = _rerunning || _services.Meetings.PreparingStage(_meetingId) != null,
            CanRerun = !_rerunning && _services.Meetings.PreparingStage(_meetingId) == null && MeetingStore.CanRunChapterAnalysis(meeting),
            IsVoiceRunning = _voiceRunning,
            ChapterError = _chapterError,
            // A rerun from this page that failed; a row marked failed shows the error itself.
            IsAnalysisStale = _chapterError is not null && meeting.AnalysisStatus != "failed",
            Unanalyzable = _kept ? null : analysis.Unanalyzable,
            IsGeneratingPractice = _generating,
            PracticeError = _practiceError,
            PracticeSessions = scenarios
                .Where(s => s.Title is not null)
                .GroupBy(s => s.Title!)
                .ToDictionary(g => g.Key, g => g.Sum(s => sessions.Count(x => x.ScenarioId == s.Id))),
            IsVoiceStale = !_voiceRunning && analysis.Voice?.IsStaleAnalyzing() == true,
            // A list row stands in while the whole meeting is read; its analysis is not in it.
            IsLoadingDocument = !_fetched && meeting.MeetingAnalysisJson is null && !LocalMeetingRepository.IsLocal(meeting),
            SpeakerRenames = meeting.SpeakerNames,
        };
    }

    private MeetingPageActions BuildActions() => new()
    {
        CommitTitle = title => _ = RenameAsync(title),
        Rerun = () => _ = RerunAsync(),
        Delete = () => _ = DeleteAsync(),
        KeepMeeting = () => _ = KeepAsync(),
        RetryVoice = () => _ = RetryVoiceAsync(),
        Practice = PracticeAsync,
        GeneratePractice = () => _ = GeneratePracticeAsync(),
        AddPerson = person => _ = SavePeopleAsync(add: person.Id, remove: null),
        RemovePerson = person => _ = SavePeopleAsync(add: null, remove: person.Id),
        SelectJob = job => _ = LinkJobAsync(job?.Id),
        RenderMarkdown = markdown =>
        {
            var panel = new StackPanel();
            MarkdownRenderer.Render(panel, markdown);
            return panel;
        },
    };

    private async Task RenameAsync(string title)
    {
        // An emptied title or an unchanged one is not saved; the field goes back to the stored one.
        if (Meeting is not { } meeting || title.Length == 0 || title == meeting.Title)
        {
            Render();
            return;
        }
        try { await _services.Meetings.RenameMeetingAsync(_meetingId, title); }
        catch { Warn("Could not rename the meeting."); }
        UiDispatch.Run(Render);
    }

    private async Task RerunAsync()
    {
        if (_rerunning) return;
        _rerunning = true;
        _chapterError = null;
        Render();
        try
        {
            await _services.Meetings.RunMeetingAnalysisAsync(_meetingId, CultureInfo.CurrentUICulture.Name,
                jobContext: _services.Jobs.InsightsContext(Meeting?.JobId));
        }
        catch (Exception ex)
        {
            _chapterError = ex is LocalAIException ? ex.Message : "The analysis did not finish. Try again in a moment.";
        }
        _rerunning = false;
        UiDispatch.Run(Render);
    }

    private async Task DeleteAsync()
    {
        if (MessageBox.Show("This will permanently remove the recording and all data.", "Delete meeting?",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            _player.PausePlayback();
            await _services.Meetings.DeleteMeetingAsync(_meetingId);
            Analytics.Capture("meeting_deleted");
            _services.Navigate?.Invoke("meetings");
        }
        catch
        {
            Warn("Could not delete the meeting.");
        }
    }

    private async Task KeepAsync()
    {
        // The card goes at once; the store then drops the marker so it stays gone.
        _kept = true;
        Render();
        try { await _services.Meetings.KeepMeetingAsync(_meetingId); }
        catch { Warn("Could not save that you kept this meeting."); }
    }

    private async Task RetryVoiceAsync()
    {
        if (_voiceRunning || Meeting is not { } meeting || meeting.Analysis is not { } analysis) return;
        _voiceRunning = true;
        Render();
        try
        {
            // Decoding and clip encoding take seconds of CPU, so they run off the UI thread.
            var payload = await Task.Run(() => VoiceMomentsAudio.Measure(meeting, analysis));
            var message = await _services.Meetings.RunVoiceAnalysisAsync(_meetingId, payload) switch
            {
                VoiceAnalysisResult.NoMicRecording => "The microphone recording for this meeting is not on this PC.",
                VoiceAnalysisResult.SilentAudio => "Your microphone was silent in this recording.",
                VoiceAnalysisResult.NoMoments => "You did not speak long enough in any chapter for voice moments.",
                VoiceAnalysisResult.OfflineMeeting => "Voice moments are not available for meetings kept on this PC.",
                VoiceAnalysisResult.Failed => "The voice analysis did not finish. Try again in a moment.",
                _ => null,
            };
            if (message is not null) Warn(message);
        }
        catch (Exception ex)
        {
            Core.Diagnostics.ErrorReporter.Capture(ex, "MeetingDetailView.RetryVoice");
            Warn("The voice analysis did not finish. Try again in a moment.");
        }
        _voiceRunning = false;
        UiDispatch.Run(Render);
    }

    private async Task GeneratePracticeAsync()
    {
        if (_generating) return;
        _generating = true;
        _practiceError = null;
        Render();
        var result = await _services.Roleplay.GenerateScenariosFromMeetingAsync(_meetingId);
        if (result.Ok)
        {
            try { await _services.Meetings.FetchMeetingAsync(_meetingId); } catch { }
        }
        else
        {
            _practiceError = result.Error;
        }
        _generating = false;
        UiDispatch.Run(Render);
    }

    /// <summary>
    /// Starts a practice call for one scenario: the scenario row made from this meeting is reused,
    /// or made now, and the call window opens on it. False when the call cannot start.
    /// </summary>
    private async Task<bool> PracticeAsync(PracticeScenario scenario)
    {
        // The call needs the microphone, so it cannot start while a recording holds it.
        if (_services.Recording.IsRecording || _services.ExternalRecordingSessionActive) return false;
        var row = MeetingScenarios().FirstOrDefault(s => s.Title == scenario.Title)
            ?? await _services.Roleplay.CreateScenarioAsync(scenario.Title, scenario.Description, "meeting",
                scenario.CharacterRole, PracticePrompt(scenario), scenario.Criteria,
                new Dictionary<string, object> { ["meeting_id"] = _meetingId.ToString() });
        if (row is null) return false;
        var window = new RoleplayCallWindow(_services, row.PromptTemplate ?? PracticePrompt(scenario), row.Title ?? scenario.Title,
            null, row.Id, row.EvaluationCriteria ?? scenario.Criteria ?? new List<string>())
        {
            Owner = Window.GetWindow(this),
        };
        window.Show();
        return true;
    }

    /// <summary>The voice partner's instructions for a scenario drawn from this meeting.</summary>
    private static string PracticePrompt(PracticeScenario scenario)
    {
        var role = scenario.CharacterRole ?? "Interviewer";
        var prompt = $"You are a voice actor playing {role}"
            + (string.IsNullOrWhiteSpace(scenario.CharacterTrait) ? "" : $" ({scenario.CharacterTrait})")
            + $" in a practice conversation titled \"{scenario.Title}\". "
            + (string.IsNullOrWhiteSpace(scenario.Brief) ? scenario.Description ?? "" : scenario.Brief) + " "
            + (string.IsNullOrWhiteSpace(scenario.OpeningLine) ? "Open the conversation naturally." : $"Open with: \"{scenario.OpeningLine}\"")
            + " Keep your turns short so the user does most of the talking, and never break character or mention that this is practice.";
        if (scenario.Criteria is { Count: > 0 } criteria)
            prompt += "\n\nEVALUATION FOCUS — the user is practicing:\n- " + string.Join("\n- ", criteria);
        return prompt;
    }

    /// <summary>
    /// Adds a person to, or takes one out of, this meeting. Added people join the manual list;
    /// a removed one leaves the manual list and the attendees.
    /// </summary>
    private async Task SavePeopleAsync(string? add, string? remove)
    {
        if (Meeting is not { } meeting) return;
        var manual = (meeting.ManualPersonEmails ?? new List<string>()).ToList();
        var attendees = Attendees(meeting);
        if (PeopleMatcher.ExtractEmail(add ?? "") is { } email && !manual.Any(m => string.Equals(m, email, StringComparison.OrdinalIgnoreCase)))
            manual.Add(email);
        if (remove is not null)
        {
            manual.RemoveAll(m => string.Equals(m, remove, StringComparison.OrdinalIgnoreCase));
            attendees.RemoveAll(a => string.Equals(PeopleMatcher.ExtractEmail(a), remove, StringComparison.OrdinalIgnoreCase));
        }
        try { await _services.Meetings.UpdatePeopleAsync(_meetingId, manual, attendees); }
        catch { Warn("Could not save the people in this meeting."); }
    }

    private async Task LinkJobAsync(Guid? jobId)
    {
        if (Meeting is not { } meeting || meeting.JobId == jobId) return;
        try { await _services.Meetings.LinkJobAsync(_meetingId, jobId); }
        catch { Warn("Could not link the job."); }
    }

    /// <summary>In private mode the coach chat is off, so the question goes to an AI app over MCP.</summary>
    private void OpenLocalChat()
    {
        var meeting = Meeting;
        var title = string.IsNullOrWhiteSpace(meeting?.Title) ? "Untitled meeting" : meeting!.Title;
        var date = (meeting?.ScheduledStart ?? meeting?.CreatedAt)?.LocalDateTime.ToString("MMM d, yyyy") ?? "";
        var prompt = $"Use the ValbeLix meeting archive to look at my meeting \"{title}\" ({date}, id {_meetingId}). "
            + "What went well, what could I do better next time, and what should I follow up on?";
        new LocalMeetingChatWindow(prompt, () => _services.Navigate?.Invoke("settings/mcp")) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>Roleplay scenarios generated from this meeting, not dismissed.</summary>
    private List<RoleplayScenario> MeetingScenarios() => _services.Roleplay.Scenarios
        .Where(s => RoleplayStore.SourceMeetingId(s) == _meetingId && s.Status != "dismissed")
        .ToList();

    /// <summary>The meeting's attendee strings ("Name &lt;email&gt;" or "email").</summary>
    private static List<string> Attendees(Meeting meeting) =>
        meeting.Attendees is { ValueKind: JsonValueKind.Array } list
            ? list.EnumerateArray().Where(a => a.ValueKind == JsonValueKind.String).Select(a => a.GetString()!).ToList()
            : new List<string>();

    /// <summary>"Ann Lee &lt;ann@x.com&gt;" shows as "Ann Lee"; a bare address shows as it is.</summary>
    private static string AttendeeName(string attendee)
    {
        var at = attendee.IndexOf('<');
        return at > 0 ? attendee[..at].Trim() : attendee.Trim();
    }

    private static PopoverPerson ToPopover(Person person) =>
        new(person.CanonicalId, person.DisplayName ?? person.CanonicalId, true, person.Aliases);

    private static string JobName(Job job)
    {
        var title = string.IsNullOrWhiteSpace(job.Title) ? "Untitled role" : job.Title.Trim();
        return string.IsNullOrWhiteSpace(job.Company) ? title : $"{title} · {job.Company.Trim()}";
    }

    private static void Warn(string message) =>
        UiDispatch.Run(() => MessageBox.Show(message, "ValbeLix", MessageBoxButton.OK, MessageBoxImage.Warning));
}
