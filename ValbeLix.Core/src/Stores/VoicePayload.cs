using System.Collections.Generic;
using ValbeLix.Core.Voice;

namespace ValbeLix.Core.Stores
{
    // Voice measurements and the clips they were taken from, held by the
    // chat UI between turns.
    public sealed record VoicePayload (
        VoiceMeasurements Measurements,
        List<VoiceClip> Clips
    );
}
