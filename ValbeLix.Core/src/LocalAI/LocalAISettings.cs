/*
 * Keeps the local processing settings in a JSON file under the user's application data folder and
 * loads them once into a static cache. All access to the cache goes through the Gate lock. Setters
 * update the cache, write it to disk, then refresh analytics properties outside the lock. Derived
 * properties combine the stored choice with Parakeet support and with which model files exist to
 * decide which transcription engine runs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValbeLix.Core.LocalAI;

public static class LocalAISettings
{
    private static readonly object Gate = new();
    /// <summary>
    /// Filled by the first Load and reused afterwards, so later changes to the file on disk are not
    /// reread.
    /// </summary>
    private static Payload? _cached;

    private sealed class Payload
    {
        public AIProcessingMode Mode { get; set; }
        public string? ActiveModelId { get; set; }
        public LocalTranscriptionModel? TranscriptionModel { get; set; }
    }

    public static string SettingsPath
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(root, "ValbeLix", "local-ai-settings.json");
        }
    }

    public static AIProcessingMode Mode
    {
        get { lock (Gate) return Load().Mode; }
        set
        {
            // Load runs before Save, so _cached is already set when Save dereferences it.
            lock (Gate) { Load().Mode = value; Save(); }
            Services.Analytics.RegisterProcessingProperties();
        }
    }

    public static bool IsOfflineMode => Mode == AIProcessingMode.PrivateOffline;

    public static LocalTranscriptionModel TranscriptionModel
    {
        get
        {
            lock (Gate)
            {
                // An unset preference reads as Cloud, and a stored Parakeet choice reads as
                // WhisperSmall where Parakeet is unsupported, without changing the file.
                var value = Load().TranscriptionModel ?? LocalTranscriptionModel.Cloud;
                if (value == LocalTranscriptionModel.ParakeetV3 && !LocalModelCatalog.SupportsParakeet)
                {
                    return LocalTranscriptionModel.WhisperSmall;
                }
                return value;
            }
        }

        set
        {
            lock (Gate) { Load().TranscriptionModel = value; Save(); }
            Services.Analytics.RegisterProcessingProperties();
        }
    }

    public static LocalTranscriptionModel LocalEngine =>
        LocalModelCatalog.SupportsParakeet
            ? LocalTranscriptionModel.ParakeetV3
            : LocalTranscriptionModel.WhisperSmall;

    /// <summary>
    /// Offline mode forces the local engine even when Cloud is stored, and any non-Cloud preference
    /// maps to LocalEngine: a stored WhisperSmall on a Parakeet-capable machine yields ParakeetV3.
    /// </summary>
    public static LocalTranscriptionModel ActiveTranscriptionModel =>
        IsOfflineMode || TranscriptionModel != LocalTranscriptionModel.Cloud
            ? LocalEngine : LocalTranscriptionModel.Cloud;

    /// <summary>Whether transcription runs on this machine at all.</summary>
    public static bool UsesLocalTranscription =>
        ActiveTranscriptionModel != LocalTranscriptionModel.Cloud;

    /// <summary>True when a transcription engine was chosen explicitly.</summary>
    public static bool HasTranscriptionPreference
    {
        get { lock (Gate) return Load().TranscriptionModel != null; }
    }

    /// <summary>
    /// Cloud and any other value report false.
    /// </summary>
    public static bool IsDownloaded(LocalTranscriptionModel model) => model switch
    {
        LocalTranscriptionModel.ParakeetV3 => LocalModelCatalog.ParakeetFilesExist,
        LocalTranscriptionModel.WhisperSmall => File.Exists(LocalModelCatalog.WhisperModelPath),
        _ => false
    };

    /// <summary>Whether the selected engine is downloaded.</summary>
    public static bool HasSelectedTranscriptionModel => IsDownloaded(LocalEngine);

    /// <summary>Can this meeting's audio be processed without resending it to the cloud?</summary>
    public static bool UsesLocalFileTranscription(bool privateMeeting) =>
        (privateMeeting || UsesLocalTranscription) && HasSelectedTranscriptionModel;

    /// <summary>
    /// Throws only for a private meeting whose local engine files are absent; non-private meetings
    /// pass.
    /// </summary>
    public static void RequireFileTranscriber(bool privateMeeting)
    {
        if (privateMeeting && !UsesLocalFileTranscription(true))
        {
            throw new LocalAIException(
                "Private mode transcribes on this PC. Download the speech model in Settings under Transcription, then try again.");
        }
    }

    public static bool UsesParakeetTranscription =>
        UsesLocalTranscription && LocalEngine == LocalTranscriptionModel.ParakeetV3 &&
        LocalModelCatalog.ParakeetFilesExist;

    /// <summary>True when the generation side can run on this machine.</summary>
    public static bool IsLocalGenerationReady => IsOfflineMode && PrivateInference.IsReady;

    public static bool IsLocalTranscriptionReady =>
        IsOfflineMode && HasSelectedTranscriptionModel;

    /// <summary>
    /// Callers hold Gate. A missing file, invalid JSON or a file containing null all give a fresh
    /// default payload, which is then cached.
    /// </summary>
    private static Payload Load()
    {
        if (_cached is not null) return _cached;
        try
        {
            if (File.Exists(SettingsPath))
            {
                _cached = JsonSerializer.Deserialize<Payload>(File.ReadAllText(SettingsPath));
            }
        }
        catch { /* corrupt settings — start clean */ }
        return _cached ?? (_cached = new Payload());
    }

    /// <summary>
    /// Writes a sibling .tmp file and moves it over the target, so the settings file is replaced in
    /// one step. This needs _cached set by an earlier Load.
    /// </summary>
    private static void Save()
    {
        var path = SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_cached!, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, overwrite: true);
    }
}
