using System.Runtime.InteropServices;

namespace ValbeLix.Core.LocalAI;

/// <summary>A local model's download state, as LocalModelManager reports it.</summary>
public sealed record LocalModelState(LocalModelStateKind Kind, double Progress, string? Error);

/// <summary>
/// Where the local speech models live on this computer (%AppData%/ValbeLix/Models), where they are
/// downloaded from, and whether this machine can run them.
/// </summary>
public static class LocalModelCatalog
{
    public static string ModelsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValbeLix", "Models");

    public static string WhisperModelPath => Path.Combine(ModelsDirectory, "ggml-small.bin");

    public static Uri WhisperDownloadUri { get; } = new("https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small.bin");

    public static string ParakeetModelPath => Path.Combine(ModelsDirectory, "parakeet-tdt-0.6b-v3.nemo");

    /// <summary>Placeholder host: a deployment points it at its own model mirror.</summary>
    public static Uri ParakeetModelDownloadUri { get; } = new("https://models.example/parakeet/parakeet-tdt-0.6b-v3.nemo");

    public static string ParakeetRuntimeDirectory => Path.Combine(ModelsDirectory, "parakeet-runtime");

    public static string ParakeetRuntimeLibraryPath => Path.Combine(ParakeetRuntimeDirectory, "bin", "nemo_speech_asr_c.dll");

    public static string ParakeetRuntimeArchivePath => Path.Combine(ModelsDirectory, "parakeet-runtime.zip");

    /// <summary>Placeholder host: a deployment points it at its own runtime mirror.</summary>
    public static Uri ParakeetRuntimeDownloadUri { get; } = new("https://models.example/parakeet/parakeet-runtime-win-x64.zip");

    /// <summary>The runtime library and the model are both in place.</summary>
    public static bool ParakeetFilesExist =>
        File.Exists(ParakeetRuntimeLibraryPath) && File.Exists(ParakeetModelPath);

    /// <summary>The Parakeet runtime is built for Windows on x64 only.</summary>
    public static bool SupportsParakeet =>
        OperatingSystem.IsWindows() && RuntimeInformation.OSArchitecture == Architecture.X64;

    /// <summary>Local models need a 64-bit system.</summary>
    public static bool SystemSupportsLocalAI => Environment.Is64BitOperatingSystem;

    /// <summary>Free bytes on the drive that holds the models folder.</summary>
    public static long FreeDiskBytes
    {
        get
        {
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(ModelsDirectory))!).AvailableFreeSpace; }
            catch { return 0; }
        }
    }
}
