/*
 * Forwards each call to the Parakeet or the Whisper transcriber according to the engine setting
 * read at call time, so a change of engine takes effect on the next call. Both transcribers are
 * created with the service and live as long as it does, and Unload and Dispose reach both.
 */
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;

namespace ValbeLix.Audio;

/// <summary>
/// Routes local transcription to the selected backend. Unloading releases the models
/// of both backends.
/// </summary>
public sealed class LocalTranscriptionService : IDisposable
{
    private readonly LocalParakeetTranscriber _parakeet = new();
    private readonly LocalWhisperTranscriber _whisper = new();

    public Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        string audioPath, string speaker, CancellationToken ct = default) =>
        TranscribeAsync(audioPath, speaker, Array.Empty<TimeRange>(), ct);

    public Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        string audioPath, string speaker, IReadOnlyList<TimeRange> muting,
        CancellationToken ct = default) =>
        LocalAISettings.LocalEngine == LocalTranscriptionModel.ParakeetV3
            ? _parakeet.TranscribeAsync(audioPath, speaker, muting, ct)
            : _whisper.TranscribeAsync(audioPath, speaker, muting, ct);

    public Task<IReadOnlyList<TranscriptSegment>> TranscribeWavAsync(
        byte[] wavBytes, string speaker, double offsetSeconds,
        CancellationToken ct = default) =>
        LocalAISettings.LocalEngine == LocalTranscriptionModel.ParakeetV3
            ? _parakeet.TranscribeWavAsync(wavBytes, speaker, offsetSeconds, ct)
            : _whisper.TranscribeWavAsync(wavBytes, speaker, offsetSeconds, ct);

    /// <summary>
    /// Comes from Parakeet only, so it ignores Whisper runs, which silence muted audio instead of
    /// counting dropped words.
    /// </summary>
    public int LastMutedWordCount => _parakeet.LastMutedWordCount;

    public void Prewarm()
    {
        // Only the Parakeet engine has a prewarm step.
        if (LocalAISettings.LocalEngine == LocalTranscriptionModel.ParakeetV3) _parakeet.Prewarm();
    }

    public void Unload()
    {
        _parakeet.Unload();
        _whisper.Unload();
    }

    public void Dispose()
    {
        _parakeet.Dispose();
        _whisper.Dispose();
    }
}
