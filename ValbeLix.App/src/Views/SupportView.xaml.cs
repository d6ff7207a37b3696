/*
 * Fills the help screen with the running version and a plain-text diagnostics report, and handles
 * its buttons for emailing that report, copying it, and checking for or applying an update. The
 * email builds the report again instead of reusing the shown text, so the audio devices and
 * sign-in state are read at click time. The update button is a two-step flow over the shared _busy
 * and _updateReady flags: a check that reports Ready turns the next click into applying the
 * update, unless the recording coordinator is still busy.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using ValbeLix.App.Services;
using ValbeLix.Core.Services;

namespace ValbeLix.App.Views;

public partial class SupportView : UserControl
{
    private readonly AppServices _services;
    /// <summary>
    /// Set only when a check reports Ready and never cleared, so every later click tries to apply
    /// the update instead of checking again.
    /// </summary>
    private bool _updateReady;
    /// <summary>
    /// Blocks a second check while the first is awaiting its result.
    /// </summary>
    private bool _busy;

    public SupportView(AppServices services)
    {
        _services = services;
        InitializeComponent();
        // Loaded can fire each time the control enters the visual tree, so the status text is
        // cleared and diagnostics rebuilt whenever the view is shown again.
        Loaded += (_, _) =>
        {
            Analytics.Screen("Help & Support");
            VersionText.Text = "You're running version " + AppVersion();
            VersionStatusIcon.Text = "";
            VersionStatusText.Text = "";
            DiagnosticsText.Text = BuildDiagnostics();
        };
    }

    /// <summary>
    /// Falls back to "dev" when the assembly has no version; otherwise Version.ToString gives four
    /// parts, such as 1.4.0.0.
    /// </summary>
    private static string AppVersion() =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "dev";

    private string BuildDiagnostics()
    {
        // Converts bytes to GiB, so 17179869184 bytes gives 16 and prints "16", while 9126805504
        // bytes gives 8.5 and prints "8.5" under the 0.# format.
        var ramGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024);
        var (micName, spkName) = DefaultAudioDevices();
        return string.Join("\n", new[]
        {
            $"App version:   {AppVersion()}",
            $"User id:       {_services.Auth.UserId ?? "(signed out)"}",
            $"OS:            {Environment.OSVersion.VersionString}",
            $"Machine:       {Environment.MachineName}",
            $"CPU cores:     {Environment.ProcessorCount}",
            $"64-bit:        {Environment.Is64BitOperatingSystem}",
            $"Memory:        {ramGb:0.#} GB",
            $"Microphone:    {micName}",
            $"Speaker:       {spkName}",
        });
    }

    /// <summary>
    /// Each endpoint lookup has its own catch, so a missing microphone still lets the speaker name
    /// through; the outer catch covers the enumerator failing to start, and any failed lookup
    /// leaves "Unknown".
    /// </summary>
    private static (string, string) DefaultAudioDevices()
    {
        var mic = "Unknown";
        var spk = "Unknown";
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            try { mic = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications).FriendlyName; } catch { }
            try { spk = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Communications).FriendlyName; } catch { }
        }
        catch { }
        return (mic, spk);
    }

    private void OnEmailSupport(object sender, RoutedEventArgs e)
    {
        // Escaping keeps spaces, ampersands and newlines from breaking the mailto query string.
        var subject = Uri.EscapeDataString("ValbeLix (Windows) support request — v" + AppVersion());
        var body = Uri.EscapeDataString("\n\n---\nDiagnostics:\n" + BuildDiagnostics());
        // UseShellExecute passes the mailto URI to the default mail handler instead of trying to
        // run it as an executable.
        Process.Start(new ProcessStartInfo($"mailto:support@helpdesk.example?subject={subject}&body={body}")
        {
            UseShellExecute = true
        });
    }

    private async void OnCheckForUpdates(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        // Already downloaded — apply now, but never restart while a recording
        // is live or still being saved.
        if (_updateReady)
        {
            // Only a known coordinator can block the restart; when the app or coordinator is
            // missing, the update starts.
            if (System.Windows.Application.Current is App app && app.Coordinator is { } coord &&
                (coord.IsRecording || coord.IsProcessing || coord.IsSavingMeeting))
            {
                VersionStatusText.Text = "Stop the recording and let it finish saving, then restart to update.";
                return;
            }
            AppUpdateStatus.Shared.StartUpdate();
            return;
        }

        // Both the flag and the disabled button stop repeat clicks while the check is awaited.
        _busy = true;
        UpdateButton.IsEnabled = false;
        VersionStatusIcon.Text = "⟳";
        VersionStatusText.Text = "Checking for updates…";

        try
        {
            var result = await AppUpdateStatus.Shared.CheckAsync(true);
            switch (result.Outcome)
            {
                case UpdateCheckOutcome.NotInstalled:
                    VersionStatusIcon.Text = "ℹ";
                    VersionStatusText.Text = "Updates apply to the installed app (this build can't self-update).";
                    break;
                case UpdateCheckOutcome.UpToDate:
                    VersionStatusIcon.Text = "✓";
                    VersionStatusText.Text = "You're on the latest version (v" + AppVersion() + ").";
                    break;
                case UpdateCheckOutcome.Ready:
                    _updateReady = true;
                    VersionStatusIcon.Text = "⭑";
                    VersionStatusText.Text = "Update v" + result.Version + " is ready.";
                    UpdateButton.Content = "Restart & Update";
                    break;
                // Any other outcome is reported as a connection problem.
                default:
                    VersionStatusIcon.Text = "⚠";
                    VersionStatusText.Text = "Couldn't check for updates — check your connection and try again.";
                    break;
            }
        }
        finally
        {
            // Runs even if CheckAsync throws, so the button never stays disabled.
            _busy = false;
            UpdateButton.IsEnabled = true;
        }
    }

    private void OnCopyDiagnostics(object sender, RoutedEventArgs e)
    {
        // Copies the report as built on load, not a fresh one.
        Clipboard.SetText(DiagnosticsText.Text);
        CopyButton.Content = "Copied";
        // Each click starts its own two-second timer, which restores the label once and then
        // stops.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) =>
        {
            CopyButton.Content = "Copy";
            timer.Stop();
        };
        timer.Start();
    }
}
