/*
 * Defines two objects handed to the meeting page template: a snapshot of meeting data and job
 * state, and a set of callbacks for the page's actions. Every property is init-only, so both are
 * filled through an object initializer and cannot be reassigned afterward.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using ValbeLix.Core.Models;

namespace ValbeLix.App.Views.MeetingPage;

/// <summary>
/// Entrada do template da página de reunião: os dados da reunião/análise e o
/// estado de jobs em andamento no momento da renderização.
/// </summary>
public sealed class MeetingPageContext
{
    /// <summary>
    /// Meeting and Analysis are required, so an initializer that omits either fails to compile; the
    /// other properties fall back to their defaults.
    /// </summary>
    public required Meeting Meeting { get; init; }
    public required MeetingAnalysis Analysis { get; init; }
    public DateTimeOffset Date { get; init; }
    public double Duration { get; init; }
    public string Title { get; init; } = "";
    /// <summary>
    /// The list properties default to empty arrays, so an unset list reads as empty rather than
    /// null.
    /// </summary>
    public IReadOnlyList<PopoverPerson> People { get; init; } = Array.Empty<PopoverPerson>();
    public IReadOnlyList<string> OtherAttendees { get; init; } = Array.Empty<string>();
    public IReadOnlyList<PopoverPerson> Candidates { get; init; } = Array.Empty<PopoverPerson>();
    public IReadOnlyList<PopoverJob> Jobs { get; init; } = Array.Empty<PopoverJob>();
    public string? JobName { get; init; }
    public bool IsAnalyzing { get; init; }
    public bool CanRerun { get; init; }
    public bool IsVoiceRunning { get; init; }
    public string? ChapterError { get; init; }
    public Unanalyzable? Unanalyzable { get; init; }
    public bool IsGeneratingPractice { get; init; }
    public string? PracticeError { get; init; }
    public IReadOnlyDictionary<string, int> PracticeSessions { get; init; } = new Dictionary<string, int>();
    public bool IsAnalysisStale { get; init; }
    public bool IsVoiceStale { get; init; }
    public bool IsLoadingDocument { get; init; }
    /// <summary>
    /// Unlike the list and dictionary properties above, this one has no default and stays null when
    /// not set.
    /// </summary>
    public IReadOnlyDictionary<string, string>? SpeakerRenames { get; init; }
}

/// <summary>
/// Ações disparadas pela página.
/// </summary>
public sealed class MeetingPageActions
{
    /// <summary>
    /// Every action is required, so the page cannot be built with a missing callback.
    /// </summary>
    public required Action<string> CommitTitle { get; init; }
    public required Action Rerun { get; init; }
    public required Action Delete { get; init; }
    public required Action KeepMeeting { get; init; }
    public required Action RetryVoice { get; init; }
    /// <summary>
    /// Unlike the other actions, this one is awaited and returns a bool result.
    /// </summary>
    public required Func<PracticeScenario, Task<bool>> Practice { get; init; }
    public required Action GeneratePractice { get; init; }
    public required Action<PopoverPerson> AddPerson { get; init; }
    public required Action<PopoverPerson> RemovePerson { get; init; }
    public required Action<PopoverJob> SelectJob { get; init; }
    public required Func<string, UIElement> RenderMarkdown { get; init; }
}
