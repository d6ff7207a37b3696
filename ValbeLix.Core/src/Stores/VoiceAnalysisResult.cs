/*
 * Ready is the zero member, so an unassigned result reads as Ready.
 */
namespace ValbeLix.Core.Stores;

public enum VoiceAnalysisResult { Ready, Failed, NoMoments, NoMicRecording, SilentAudio, OfflineMeeting }
