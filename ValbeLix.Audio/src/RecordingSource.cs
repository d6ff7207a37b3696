/*
 * Three named values for where a recording came from.
 */
namespace ValbeLix.Audio;

public enum RecordingSource
{
    Manual,
    MicActivated,
    CalendarPrompt,
}
