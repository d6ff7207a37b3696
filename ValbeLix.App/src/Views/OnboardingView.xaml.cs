/*
 * A user control that gates the first recording behind a microphone probe and a consent checkbox.
 * Testing the mic opens the default capture device off the UI thread, records for half a second,
 * and then shows either a success message or a warning with a button that opens the Windows
 * microphone privacy settings. Ticking consent enables Continue. Continue writes a timestamped
 * marker file under the roaming application data folder and then raises Completed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NAudio.CoreAudioApi;
using ValbeLix.Audio;
using ValbeLix.Core.Diagnostics;
using Analytics = ValbeLix.Core.Services.Analytics;

namespace ValbeLix.App.Views;

/// <summary>
/// First-run onboarding: request microphone access with clear context BEFORE the
/// first recording, and present the consent statement in plain language.
/// </summary>
public partial class OnboardingView : UserControl
{
    /// <summary>
    /// Stops overlapping probes if the button is clicked again before the awaited capture returns;
    /// cleared at the end of OnTestMic.
    /// </summary>
    private bool _testingMic;
    /// <summary>
    /// Keeps the consent analytics event to a single send per view instance, even if the box is
    /// unchecked and checked again.
    /// </summary>
    private bool _consentLogged;

    /// <summary>Raised when onboarding is finished and the user may record.</summary>
    public event Action? Completed;

    public OnboardingView()
    {
        InitializeComponent();
        Loaded += (_, _) => Analytics.Screen("Permissions Onboarding");
    }

    /// <summary>
    /// Probe the actual default capture endpoint — the same one recording uses —
    /// so a successful test means recording will work.
    /// </summary>
    private async void OnTestMic(object sender, RoutedEventArgs e)
    {
        if (_testingMic)
        {
            return;
        }

        _testingMic = true;
        TestMicButton.IsEnabled = false;
        OpenSettingsButton.Visibility = Visibility.Collapsed;
        MicStatusText.Foreground = new SolidColorBrush(Color.FromRgb(107, 122, 110)); // Secondary
        MicStatusText.Text = "Listening…";

        // The capture runs on a pool thread so the 500 ms sleep does not freeze the UI. The result
        // is true when start and stop raise no exception; audio levels are not inspected. Any
        // exception is reported and turns into false.
        var ok = await Task.Run(() =>
        {
            try
            {
                using var capture = new WasapiCapture(MicCapture.PickDefaultDevice());
                capture.StartRecording();
                Thread.Sleep(500);
                capture.StopRecording();
                return true;
            }
            catch (Exception ex)
            {
                ErrorReporter.Capture(ex, "OnboardingView.OnTestMic");
                return false;
            }
        });

        if (ok)
        {
            MicStatusText.Text = "✓ Microphone is working.";
            MicStatusText.Foreground = new SolidColorBrush(Color.FromRgb(30, 138, 80));
            Analytics.Capture("onboarding_permission_granted");
        }
        else
        {
            MicStatusText.Text = "⚠ Could not access the microphone. Allow microphone " +
                                 "access in Windows Settings, then test again.";
            MicStatusText.Foreground = new SolidColorBrush(Color.FromRgb(196, 137, 26));
            OpenSettingsButton.Visibility = Visibility.Visible;
        }

        // Re-enabled after either outcome so the user can test again after changing Windows
        // settings.
        TestMicButton.IsEnabled = true;
        _testingMic = false;
    }

    private void OnOpenSettings(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute must be true so the shell resolves the ms-settings URI instead of
            // treating it as an executable path.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("ms-settings:privacy-microphone")
                { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "OnboardingView.OnOpenSettings");
        }
    }

    private void OnConsentChanged(object sender, RoutedEventArgs e)
    {
        var acknowledged = ConsentCheck.IsChecked == true;
        ContinueButton.IsEnabled = acknowledged;
        if (acknowledged && !_consentLogged)
        {
            _consentLogged = true;
            Analytics.Capture("onboarding_recording_consent_acknowledged");
        }
    }

    private void OnContinue(object sender, RoutedEventArgs e)
    {
        // Consent is checked again here, in addition to the button being disabled while the box is
        // unticked.
        if (ConsentCheck.IsChecked != true)
        {
            return;
        }

        // A failure to write the marker is only reported and does not block completion. The
        // timestamp is UTC in round-trip "O" format.
        try
        {
            var dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ValbeLix");
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(Path.Combine(dataDir, "onboarding-complete"),
                DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "OnboardingView.OnContinue");
        }

        Analytics.Capture("onboarding_permissions_completed");
        Completed?.Invoke();
    }
}
