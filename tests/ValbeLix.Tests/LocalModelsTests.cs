/*
 * Exercises LocalModelManager downloads through a FakeHost, and checks that LocalAISettings are
 * persisted. The Whisper tests use the real model paths from LocalModelCatalog, stage a .partial
 * file, and delete the model in finally so later tests start without it. The Parakeet test checks
 * that the platform guard fails before any request is made. The settings test reads back the
 * settings file and restores Cloud mode afterwards.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using ValbeLix.Core.LocalAI;
using Xunit;

namespace ValbeLix.Tests;

/// <summary>The local speech models and the private-mode settings.</summary>
public class LocalModelsTests
{
    [Fact]
    public async Task AnInterruptedWhisperDownloadResumesWithProgressAndLandsUnderItsFinalName()
    {
        // 95% of the expected size is already on disk (a sparse file), so the resumed tail completes it.
        var partial = LocalModelCatalog.WhisperModelPath + ".partial";
        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        // SetLength makes the file 463,600,000 bytes long without writing them. Adding the
        // 400,000-byte tail gives the 464,000,000 asserted below, so the manager must resume from
        // the partial's length instead of starting over.
        using (var file = File.Create(partial)) file.SetLength(463_600_000);
        var tail = new byte[400_000];
        var host = new FakeHost((req, _) => new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(tail) });
        var manager = new LocalModelManager(new HttpClient(host));
        var progress = new List<double>();
        // Progress is sampled only while the state is Downloading, so the check for a value above
        // 0.99 shows an update was raised near the end of the tail, before the state became
        // Downloaded.
        manager.Changed += () => { if (manager.WhisperState.Kind == LocalModelStateKind.Downloading) progress.Add(manager.WhisperState.Progress); };
        try
        {
            await manager.DownloadWhisperAsync();

            var request = Assert.Single(host.Requests).Request;
            Assert.Equal(LocalModelCatalog.WhisperDownloadUri, request.RequestUri);
            // The Range header must be open-ended from the current partial length, which renders
            // as bytes=463600000-.
            Assert.Equal(new RangeHeaderValue(463_600_000, null).ToString(), request.Headers.Range!.ToString());
            Assert.Equal(LocalModelStateKind.Downloaded, manager.WhisperState.Kind);
            Assert.Equal(464_000_000, new FileInfo(LocalModelCatalog.WhisperModelPath).Length);
            Assert.False(File.Exists(partial));
            Assert.Contains(progress, p => p > 0.99);
        }
        finally
        {
            manager.DeleteWhisper();
        }
    }

    [Fact]
    public async Task ADownloadCutShortKeepsItsPartialAndFails()
    {
        // A plain 200 carrying only 1,000 bytes. The manager must report an "ended early" failure,
        // write no final model file, and keep those 1,000 bytes in the .partial.
        var host = new FakeHost((_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[1000]) });
        var manager = new LocalModelManager(new HttpClient(host));
        try
        {
            await manager.DownloadWhisperAsync();

            Assert.Equal(LocalModelStateKind.Failed, manager.WhisperState.Kind);
            Assert.Contains("ended early", manager.WhisperState.Error);
            Assert.False(File.Exists(LocalModelCatalog.WhisperModelPath));
            Assert.Equal(1000, new FileInfo(LocalModelCatalog.WhisperModelPath + ".partial").Length);
        }
        finally
        {
            manager.DeleteWhisper();
        }
    }

    [Fact]
    public async Task ParakeetIsRefusedOffWindowsX64WithoutDownloading()
    {
        // This test assumes it runs where Parakeet is unsupported; on Windows x64 this first
        // assertion fails before the rest runs.
        Assert.False(LocalModelCatalog.SupportsParakeet);
        var host = new FakeHost((_, _) => throw new InvalidOperationException("nothing may be fetched"));
        var manager = new LocalModelManager(new HttpClient(host));

        await manager.DownloadParakeetAsync();

        Assert.Equal(LocalModelStateKind.Failed, manager.ParakeetState.Kind);
        Assert.Contains("Windows x64", manager.ParakeetState.Error);
        Assert.Empty(host.Requests);
    }

    [Fact]
    public void PrivateModeAndTheSpeechModelAreSavedToTheSettingsFile()
    {
        try
        {
            LocalAISettings.Mode = AIProcessingMode.PrivateOffline;
            LocalAISettings.TranscriptionModel = LocalTranscriptionModel.ParakeetV3;

            using var saved = JsonDocument.Parse(File.ReadAllText(LocalAISettings.SettingsPath));
            Assert.Equal((int)AIProcessingMode.PrivateOffline, saved.RootElement.GetProperty("Mode").GetInt32());
            Assert.Equal((int)LocalTranscriptionModel.ParakeetV3, saved.RootElement.GetProperty("TranscriptionModel").GetInt32());
            Assert.True(LocalAISettings.IsOfflineMode);
            // Where Parakeet cannot run, the stored choice reads as Whisper.
            Assert.Equal(LocalTranscriptionModel.WhisperSmall, LocalAISettings.TranscriptionModel);
        }
        finally
        {
            // The setter saves to the settings file, so setting Mode back to Cloud keeps later
            // tests that read Mode or IsOfflineMode out of private mode.
            LocalAISettings.Mode = AIProcessingMode.Cloud;
        }
    }
}
