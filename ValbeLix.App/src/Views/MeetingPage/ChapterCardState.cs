namespace ValbeLix.App.Views.MeetingPage;

/// <summary>
/// Session-only chapter card state. Side notes default closed.
/// </summary>
internal sealed class ChapterCardState
{
    /// <summary>
    /// Each new instance starts false; nothing here keeps the value.
    /// </summary>
    public bool NotesOpen { get; set; }
}
