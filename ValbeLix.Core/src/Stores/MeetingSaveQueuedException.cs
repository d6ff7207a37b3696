using ValbeLix.Core.Models;

namespace ValbeLix.Core.Stores;

/// <summary>
/// Thrown by <see cref="MeetingStore.SaveMeetingAsync"/> when a save timed out before confirmation.
/// The row may already be written, so the caller must finalise presentation
/// state once, treat the outcome as uncertain, and never save again.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1032:Implement standard exception constructors", Justification = "Meeting record replaces the standard constructors; the queued save needs it.")]
[System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA2240:Implement ISerializable", Justification = "In-process control flow between two callers on one machine; never crosses a serialisation boundary.")]
public sealed class MeetingSaveQueuedException : Exception
{
    /// <summary>
    /// The meeting travels with the exception so the caller can finalise its state from it without
    /// calling the save again.
    /// </summary>
    public MeetingSaveQueuedException(string message, Meeting meeting, Exception inner)
        : base(message, inner) => Meeting = meeting;

    /// <summary>
    /// The meeting as it was submitted for the unconfirmed save.
    /// </summary>
    public Meeting Meeting { get; }
}
