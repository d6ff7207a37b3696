/*
 * Turns audio, from a file path or an in-memory WAV, into transcript segments using a native
 * speech recognizer loaded from a shared library. Both public entry points decode the audio to a
 * 16 kHz mono float array. TranscribeSamplesAsync then pins that array and calls the recognizer
 * while holding a one-at-a-time semaphore. ReadResult converts the per-word timings into grouped
 * segments and drops words that fall inside muted ranges. EnsureRecognizer creates the recognizer
 * handle and the native function table lazily on first use, and later calls share them. Unload
 * destroys the handle under the same semaphore, so it is never freed mid-recognition, and the next
 * transcription recreates it.
 */
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Runtime.InteropServices;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Models;
using ValbeLix.Core.Transcription;

namespace ValbeLix.Audio;

/// <summary>
/// Local transcription via Parakeet through a native shared C API. Word timings and
/// confidence are read from the native result, rather than inferred from the displayed words.
/// </summary>
public sealed class LocalParakeetTranscriber : IDisposable
{
    /// <summary>
    /// Sample rate in Hz that all audio is resampled to and that is passed to the native call. It
    /// also turns a sample count into a duration, so 48,000 samples give 3 seconds.
    /// </summary>
    private const int TargetSampleRate = 16000;

    /// <summary>
    /// Admits one holder at a time. Transcription, prewarm and unload all take it, so the
    /// recognizer is never created, used and destroyed concurrently.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Function table for the loaded native library. It is assigned once and kept for the object's
    /// lifetime, even after Unload.
    /// </summary>
    private NativeApi? _native;
    /// <summary>
    /// Native recognizer handle. IntPtr.Zero means it was not created yet or was unloaded, and
    /// EnsureRecognizer uses that to decide whether to create one.
    /// </summary>
    private IntPtr _recognizer;

    /// <summary>
    /// Words dropped by muting in the last transcription. It is updated only when a non-empty
    /// muting list was passed and the result had an alternative, and it is set to 0 when that
    /// result had no word timings; otherwise it keeps its previous value.
    /// </summary>
    public int LastMutedWordCount { get; private set; }

    /// <summary>
    /// Convenience overload with no muted ranges.
    /// </summary>
    public Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        string audioPath, string speaker, CancellationToken ct = default) =>
        TranscribeAsync(audioPath, speaker, Array.Empty<TimeRange>(), ct);

    public async Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(
        string audioPath, string speaker, IReadOnlyList<TimeRange> muting,
        CancellationToken ct = default)
    {
        // Missing model files throw a user-facing LocalAIException before the audio is touched,
        // while a missing audio file just yields no segments.
        EnsureDownloaded();
        if (!File.Exists(audioPath)) return Array.Empty<TranscriptSegment>();
        using var reader = new AudioFileReader(audioPath);
        // The whole file is decoded into memory as one array, and the offset is 0 because times
        // are relative to the file start.
        var samples = ReadMono16K(reader);
        return await TranscribeSamplesAsync(samples, speaker, 0, muting, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<TranscriptSegment>> TranscribeWavAsync(
        byte[] wavBytes, string speaker, double offsetSeconds,
        CancellationToken ct = default)
    {
        EnsureDownloaded();
        using var input = new MemoryStream(wavBytes, writable: false);
        using var reader = new WaveFileReader(input);
        // offsetSeconds is added to every segment time to place a chunk on the full recording's
        // timeline; chunks are never muted.
        var samples = ReadMono16K(reader.ToSampleProvider());
        return await TranscribeSamplesAsync(
            samples, speaker, offsetSeconds, Array.Empty<TimeRange>(), ct).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<TranscriptSegment>> TranscribeSamplesAsync(
        float[] samples, string speaker, double offsetSeconds,
        IReadOnlyList<TimeRange> muting, CancellationToken ct)
    {
        // Empty audio returns early without taking the gate or creating the recognizer.
        if (samples.Length == 0) return Array.Empty<TranscriptSegment>();
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rechecked after the wait, because the caller may have cancelled while another
            // transcription held the gate.
            ct.ThrowIfCancellationRequested();
            EnsureRecognizer();
            // Size carries the struct's marshalled size. Word time offsets are requested because
            // ReadResult builds segments from them, and every field left unset stays zero.
            var options = new RecognitionOptions
            {
                Size = (nuint)Marshal.SizeOf<RecognitionOptions>(),
                EnableWordTimeOffsets = 1,
                EnableAutomaticPunctuation = 1
            };
            // Pinning stops the garbage collector from moving the array while native code reads
            // from its address; the finally releases the pin.
            var handle = GCHandle.Alloc(samples, GCHandleType.Pinned);
            IntPtr result = IntPtr.Zero;
            try
            {
                int code = _native!.RecognizeF32(
                    _recognizer, ref options, handle.AddrOfPinnedObject(),
                    (nuint)samples.Length, TargetSampleRate, out result);
                // A nonzero return code means failure, and NativeFailure appends the library's
                // last error text when there is one.
                if (code != 0) throw NativeFailure("Parakeet could not transcribe this recording");
                // The native call itself can't be cancelled, so a cancellation that arrived during
                // it is honoured here and the result is discarded; the finally still destroys it.
                ct.ThrowIfCancellationRequested();
                // The duration comes from the sample count, so 80,000 samples at 16,000 Hz give 5
                // seconds; only the no-word fallback segment uses it.
                return ReadResult(result, samples.Length / (double)TargetSampleRate, speaker, offsetSeconds, muting);
            }
            finally
            {
                // The result is native memory owned by this call. It is destroyed after ReadResult
                // has read from it, on success and on exception alike.
                if (result != IntPtr.Zero) _native.ResultDestroy(result);
                if (handle.IsAllocated) handle.Free();
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Reads only the first alternative. With word timings, each non-blank word becomes a
    /// WordSegment, muted words are removed and the rest are grouped. Without word timings, the
    /// method falls back to a single segment spanning the whole audio, but only when no muting is
    /// requested.
    /// </summary>
    private unsafe IReadOnlyList<TranscriptSegment> ReadResult(
        IntPtr result, double durationSeconds, string speaker, double offsetSeconds,
        IReadOnlyList<TimeRange> muting)
    {
        if (result == IntPtr.Zero || _native!.AlternativeCount(result) == 0)
            return Array.Empty<TranscriptSegment>();
        var wordCount = _native.WordCount(result, 0);
        if (wordCount > 0)
        {
            // checked makes a word count beyond int range throw OverflowException instead of
            // wrapping into a wrong capacity.
            var words = new List<WordSegment>(checked((int)wordCount));
            for (nuint i = 0; i < wordCount; i++)
            {
                var text = Utf8(_native.WordText(result, 0, i))?.Trim();
                // Blank words are skipped, so they never count toward LastMutedWordCount.
                if (string.IsNullOrWhiteSpace(text)) continue;
                // Native times are milliseconds. A negative start clamps to 0, and the end is
                // never before the raw start, so durations are never negative: start 1500 with end
                // 1200 gives 1.5 s and duration 0, and start -20 with end 300 gives 0 s and
                // duration 0.3 s.
                var start = Math.Max(0, _native.WordStartTime(result, 0, i)) / 1000.0;
                var end = Math.Max(_native.WordStartTime(result, 0, i), _native.WordEndTime(result, 0, i)) / 1000.0;
                words.Add(new WordSegment(text, start, Math.Max(0, end - start)));
            }
            var spoken = TranscriptAssembler.MuteWords(words, muting);
            // For example, 12 words with 9 left after muting give a count of 3.
            if (muting.Count > 0) LastMutedWordCount = words.Count - spoken.Count;
            // When every word was muted, an empty list is returned without calling GroupWords.
            return spoken.Count == 0
                ? new List<TranscriptSegment>()
                : TranscriptAssembler.GroupWords(spoken, speaker, offsetSeconds);
        }

        // Muting works by word time, so with muting active and no words the result is dropped
        // entirely rather than emitting unmuted fallback text.
        if (muting.Count > 0)
        {
            LastMutedWordCount = 0;
            return Array.Empty<TranscriptSegment>();
        }

        var fallbackText = Utf8(_native.Transcript(result, 0))?.Trim();
        if (string.IsNullOrWhiteSpace(fallbackText)) return Array.Empty<TranscriptSegment>();
        // The fallback is one segment covering the whole input, shifted by offsetSeconds and
        // carrying the alternative's confidence; a 5 s chunk at offset 60 spans 60 to 65.
        return new[] { new TranscriptSegment
        {
            Speaker = speaker,
            Text = fallbackText,
            StartTime = offsetSeconds,
            EndTime = offsetSeconds + durationSeconds,
            Confidence = _native.Confidence(result, 0)
        }};
    }

    /// <summary>
    /// Returns at once while a handle exists, and callers hold the gate. The library is loaded only
    /// on the first call and kept, so after Unload only the recognizer is recreated.
    /// </summary>
    private void EnsureRecognizer()
    {
        if (_recognizer != IntPtr.Zero) return;
        EnsureDownloaded();
        _native ??= NativeApi.Load(LocalModelCatalog.ParakeetRuntimeLibraryPath);
        var backend = new BackendConfig { Size = (nuint)Marshal.SizeOf<BackendConfig>(), Gpu = -1 };
        var model = new ModelConfig
        {
            Size = (nuint)Marshal.SizeOf<ModelConfig>(),
            Path = Marshal.StringToCoTaskMemUTF8(Path.GetFullPath(LocalModelCatalog.ParakeetModelPath))
        };
        // Sub-configs are passed by pointer, so each struct is copied into its own unmanaged
        // buffer; the remaining pointer fields stay zero.
        var config = new RecognizerConfig
        {
            Size = (nuint)Marshal.SizeOf<RecognizerConfig>(),
            Backend = Marshal.AllocHGlobal(Marshal.SizeOf<BackendConfig>()),
            Model = Marshal.AllocHGlobal(Marshal.SizeOf<ModelConfig>())
        };
        try
        {
            Marshal.StructureToPtr(backend, config.Backend, false);
            Marshal.StructureToPtr(model, config.Model, false);
            int code = _native.Create(ref config, out _recognizer);
            // A nonzero code and a zero handle both count as failure.
            if (code != 0 || _recognizer == IntPtr.Zero)
                throw NativeFailure("Parakeet could not load its local model");
        }
        finally
        {
            // The two buffers and the UTF-8 path string are freed right after Create returns or
            // throws.
            Marshal.FreeHGlobal(config.Model);
            Marshal.FreeHGlobal(config.Backend);
            Marshal.FreeCoTaskMem(model.Path);
        }
    }

    /// <summary>
    /// With no native detail the message is the prefix plus a period; with detail it is the prefix,
    /// a colon and the detail. The last error is read only once the library is loaded.
    /// </summary>
    private LocalAIException NativeFailure(string prefix)
    {
        string? detail = _native is null ? null : Utf8(_native.LastError());
        return new LocalAIException(string.IsNullOrWhiteSpace(detail) ? $"{prefix}." : $"{prefix}: {detail}");
    }

    /// <summary>Starts native model initialization in the background, so the first transcription
    /// isn't also paying that cost. Harmless when the engine isn't selected - it will
    /// just have been loaded early.</summary>
    public void Prewarm()
    {
        // Skipped when a recognizer exists or the files are missing, so prewarming never attempts
        // a load that would fail the download check.
        if (_recognizer != IntPtr.Zero || !LocalModelCatalog.ParakeetFilesExist) return;
        // The task is not awaited, and any failure inside it is swallowed below.
        _ = Task.Run(() =>
        {
            if (!_gate.Wait(0)) return; // a transcription is already holding the recognizer
            try { EnsureRecognizer(); }
            catch { /* best-effort: the next transcription reports a real failure */ }
            finally { _gate.Release(); }
        });
    }

    /// <summary>
    /// Blocks without a time limit until any running transcription finishes.
    /// </summary>
    public void Unload() => Unload(Timeout.InfiniteTimeSpan);

    /// <summary>
    /// Returns false without unloading if the gate can't be taken within wait. Only the recognizer
    /// is destroyed; the library and its function table stay loaded.
    /// </summary>
    public bool Unload(TimeSpan wait)
    {
        if (!_gate.Wait(wait)) return false;
        try
        {
            if (_recognizer != IntPtr.Zero)
            {
                _native?.Destroy(_recognizer);
                _recognizer = IntPtr.Zero;
            }
        }
        finally { _gate.Release(); }
        return true;
    }

    /// <summary>
    /// Stereo is down-mixed, and more than two channels become one output channel fed by the first
    /// input channel under the multiplexer's default mapping. Other sample rates go through the WDL
    /// resampler, and mono 16 kHz audio passes through unchanged.
    /// </summary>
    private static float[] ReadMono16K(ISampleProvider source)
    {
        ISampleProvider reader = source;
        if (reader.WaveFormat.Channels == 2)
            reader = new StereoToMonoSampleProvider(reader);
        else if (reader.WaveFormat.Channels > 2)
            reader = new MultiplexingSampleProvider(new[] { reader }, 1);
        if (reader.WaveFormat.SampleRate != TargetSampleRate)
            reader = new WdlResamplingSampleProvider(reader, TargetSampleRate);

        var values = new List<float>();
        var buffer = new float[64_000];
        int read;
        // Reads in 64,000-float blocks until the source returns 0, so memory grows with audio
        // length; a minute at 16 kHz is 960,000 floats.
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            values.AddRange(buffer.AsSpan(0, read));
        return values.ToArray();
    }

    /// <summary>
    /// Checks only that the files exist; load errors surface later, from NativeApi.Load or Create.
    /// </summary>
    private static void EnsureDownloaded()
    {
        if (!LocalModelCatalog.ParakeetFilesExist)
            throw new LocalAIException("The Parakeet transcription model is not downloaded. Download it in Settings under Transcription.");
    }

    /// <summary>
    /// Copies a NUL-terminated UTF-8 string and maps a null pointer to null; the pointer itself is
    /// not freed here.
    /// </summary>
    private static string? Utf8(IntPtr pointer) =>
#pragma warning disable CA1416
        pointer == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(pointer);
#pragma warning restore CA1416

    public void Dispose()
    {
        // Waits at most two seconds for a running transcription. If the gate isn't free by then,
        // the method returns and leaves the semaphore undisposed.
        if (!Unload(TimeSpan.FromSeconds(2))) return;
        _gate.Dispose();
    }

    /// <summary>
    /// Resolves every export eagerly in the constructor, so a library that lacks any of them fails
    /// at load time rather than on its first call.
    /// </summary>
    private sealed class NativeApi : IDisposable
    {
        private const uint LoadLibrarySearchDllLoadDir = 0x00000100;
        private const uint LoadLibrarySearchDefaultDirs = 0x00001000;

        private IntPtr _library;
        #pragma warning disable CS0649 // Populated by GetDelegateForFunctionPointer.
        public readonly CreateDelegate Create;
        public readonly DestroyDelegate Destroy;
        public readonly RecognizeF32Delegate RecognizeF32;
        public readonly AlternativeCountDelegate AlternativeCount;
        public readonly TranscriptDelegate Transcript;
        public readonly ConfidenceDelegate Confidence;
        public readonly WordCountDelegate WordCount;
        public readonly WordTextDelegate WordText;
        /// <summary>
        /// Start and end times share one delegate type because both exports have the same
        /// signature.
        /// </summary>
        public readonly WordTimeDelegate WordStartTime;
        public readonly WordTimeDelegate WordEndTime;
        public readonly ResultDestroyDelegate ResultDestroy;
        public readonly LastErrorDelegate LastError;
        #pragma warning restore CS0649

        /// <summary>
        /// SetLastError lets Load report the Windows error code through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(
            string fileName, IntPtr file, uint flags);

        private NativeApi(IntPtr library)
        {
            _library = library;
            Create = Export<CreateDelegate>("nemo_speech_asr_create");
            Destroy = Export<DestroyDelegate>("nemo_speech_asr_destroy");
            RecognizeF32 = Export<RecognizeF32Delegate>("nemo_speech_asr_recognize_f32");
            AlternativeCount = Export<AlternativeCountDelegate>("nemo_speech_asr_result_alternative_count");
            Transcript = Export<TranscriptDelegate>("nemo_speech_asr_result_transcript");
            Confidence = Export<ConfidenceDelegate>("nemo_speech_asr_result_confidence");
            WordCount = Export<WordCountDelegate>("nemo_speech_asr_result_word_count");
            WordText = Export<WordTextDelegate>("nemo_speech_asr_result_word_text");
            WordStartTime = Export<WordTimeDelegate>("nemo_speech_asr_result_word_start_time");
            WordEndTime = Export<WordTimeDelegate>("nemo_speech_asr_result_word_end_time");
            ResultDestroy = Export<ResultDestroyDelegate>("nemo_speech_asr_result_destroy");
            LastError = Export<LastErrorDelegate>("nemo_speech_asr_last_error");
        }

        /// <summary>
        /// Loads the library by absolute path. If the constructor throws on a missing export, the
        /// library is freed before the exception propagates.
        /// </summary>
        public static NativeApi Load(string path)
        {
            // Dependencies are resolved from the library's own directory and the default search paths.
            IntPtr library = LoadLibraryEx(
                Path.GetFullPath(path), IntPtr.Zero,
                LoadLibrarySearchDllLoadDir | LoadLibrarySearchDefaultDirs);
            if (library == IntPtr.Zero)
                throw new LocalAIException($"Could not load the Parakeet runtime (Windows error {Marshal.GetLastWin32Error()}).");
            try { return new NativeApi(library); }
            catch { NativeLibrary.Free(library); throw; }
        }

        /// <summary>
        /// GetExport throws when the name is absent; otherwise the pointer is wrapped as a cdecl
        /// delegate of type T.
        /// </summary>
        private T Export<T>(string name) where T : Delegate
            #pragma warning disable CA1416
            => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));
            #pragma warning restore CA1416

        public void Dispose()
        {
            // A zero handle means the library was already freed, so a second call does nothing.
            if (_library == IntPtr.Zero) return;
            #pragma warning disable CA1416
            NativeLibrary.Free(_library);
            #pragma warning restore CA1416
            _library = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Create and RecognizeF32 return 0 on success, as their callers check.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CreateDelegate(ref RecognizerConfig config, out IntPtr recognizer);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DestroyDelegate(IntPtr recognizer);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int RecognizeF32Delegate(IntPtr recognizer, ref RecognitionOptions options,
        IntPtr samples, nuint sampleCount, int sampleRate, out IntPtr result);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nuint AlternativeCountDelegate(IntPtr result);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr TranscriptDelegate(IntPtr result, nuint alternative);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate float ConfidenceDelegate(IntPtr result, nuint alternative);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nuint WordCountDelegate(IntPtr result, nuint alternative);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr WordTextDelegate(IntPtr result, nuint alternative, nuint word);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int WordTimeDelegate(IntPtr result, nuint alternative, nuint word);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ResultDestroyDelegate(IntPtr result);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr LastErrorDelegate();

    /// <summary>
    /// Sequential layout keeps field order as declared for the native side. Each struct begins with
    /// a size filled from Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BackendConfig
    {
        public nuint Size;
        public int Gpu;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ModelConfig
    {
        public nuint Size;
        public IntPtr Path;
        public IntPtr Name;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RecognizerConfig
    {
        public nuint Size;
        public IntPtr Backend;
        public IntPtr Model;
        /// <summary>
        /// Pointer fields that EnsureRecognizer doesn't set stay IntPtr.Zero.
        /// </summary>
        public IntPtr Streaming;
        public IntPtr Decoder;
        public IntPtr Vad;
        public IntPtr Endpointing;
        public IntPtr Postproc;
        public IntPtr Diar;
        public IntPtr Batching;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RecognitionOptions
    {
        public nuint Size;
        public IntPtr RequestId;
        public IntPtr LanguageCode;
        /// <summary>
        /// Flags are single bytes, with 1 meaning on.
        /// </summary>
        public byte InterimResults;
        public byte EnableWordTimeOffsets;
        public byte EnableAutomaticPunctuation;
        public byte VerbatimTranscripts;
        public byte ProfanityFilter;
        public int StopHistoryEouMs;
        public IntPtr SpeechContexts;
        public nuint SpeechContextCount;
        public int MaxAlternatives;
        public byte EnableSpeakerDiarization;
        public int MaxSpeakerCount;
    }
}
