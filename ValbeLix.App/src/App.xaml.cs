using System.IO;
using System.IO.Pipes;
using System.Windows;
using Sentry;
using ValbeLix.App.Services;
using ValbeLix.Audio;
using ValbeLix.Core.Config;
using ValbeLix.Core.Diagnostics;
using ValbeLix.Core.Services;

namespace ValbeLix.App;

/// <summary>
/// The WPF application. Program.Main builds it by hand; it owns the one service graph and the
/// recording coordinator, and opens the main window.
/// </summary>
public partial class App : Application
{
    /// <summary>Built once for the process; every view gets this same graph.</summary>
    public AppServices Services { get; } = AppServices.Create();

    public RecordingCoordinator Coordinator { get; }

    // One running app per user: a second start (the OS opening a valbelix:// link, such as the
    // sign-in callback) hands its link to the first, which holds the PKCE verifier, and exits.
    private const string InstanceName = "ValbeLix.SingleInstance";
    private Mutex? _instance;

    public App()
    {
        Coordinator = new RecordingCoordinator(Services);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var link = e.Args.FirstOrDefault(a => a.StartsWith("valbelix://", StringComparison.OrdinalIgnoreCase));
        _instance = new Mutex(true, InstanceName, out var first);
        if (!first)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
                pipe.Connect(3000);
                using var writer = new StreamWriter(pipe);
                writer.Write(link ?? "valbelix://main");
            }
            catch (Exception ex) { ErrorReporter.Capture(ex, "App.ForwardLink"); }
            Shutdown();
            return;
        }

        try { ValbeLixConfig.Validate(); }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(ex.Message, "ValbeLix");
            Shutdown(1);
            return;
        }
        // Errors the code captures and goes on from are reported to Sentry; a placeholder DSN leaves reporting off.
        if (Uri.TryCreate(ValbeLixConfig.SentryDsn, UriKind.Absolute, out _))
        {
            SentrySdk.Init(ValbeLixConfig.SentryDsn);
            ErrorReporter.Hook = (ex, context) => SentrySdk.CaptureException(ex, scope => scope.SetTag("context", context ?? ""));
        }
        RegisterLinkProtocol();
        _ = ListenForLinksAsync();

        // Events go to the configured PostHog project; a placeholder key leaves Analytics dropping them.
        var postHogKey = ValbeLixConfig.PostHogApiKey.StartsWith("YOUR_", StringComparison.Ordinal) ? null : ValbeLixConfig.PostHogApiKey;
        Analytics.Configure(Services.Http, postHogKey, ValbeLixConfig.PostHogHost);
        // Subscribed before the session is restored, so a restored session is identified too.
        Services.Auth.AuthStateChanged += signedIn =>
        {
            if (signedIn && Services.Auth.UserId is { } userId) Analytics.Identify(userId, Services.Auth.Email);
        };
        Services.Auth.TryRestoreSession();

        MainWindow = new MainWindow(this);
        MainWindow.Show();

        // The OS starts the program with the link as its argument.
        if (link != null)
        {
            HandleDeepLink(link);
        }

        // Background work that runs with the app: recordings past retention, the unattended
        // Parakeet setup, and the update check.
        _ = Task.Run(() =>
        {
            try { RecordingPaths.DeleteOldRecordings(); }
            catch (Exception ex) { ErrorReporter.Capture(ex, "App.DeleteOldRecordings"); }
        });
        _ = Task.Run(async () =>
        {
            try { await Services.LocalModels.AutoSetupParakeetIfNeededAsync(); }
            catch (Exception ex) { ErrorReporter.Capture(ex, "App.AutoSetupParakeet"); }
        });
        _ = AppUpdateStatus.Shared.RefreshAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A recording still running has its captures closed; its marker recovers it at the next start.
        Services.Recording.Abandon();
        // An update downloaded but not taken through Support is applied once the process exits.
        AppUpdateStatus.Shared.ApplyOnExit();
        SentrySdk.Close();
        base.OnExit(e);
    }

    /// <summary>Registers valbelix:// for this user, so the browser hands the sign-in callback to the program.</summary>
    private static void RegisterLinkProtocol()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\valbelix");
            key.SetValue("", "URL:ValbeLix");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch (Exception ex) { ErrorReporter.Capture(ex, "App.RegisterLinkProtocol"); }
    }

    /// <summary>Takes the links that later starts of the program hand over.</summary>
    private async Task ListenForLinksAsync()
    {
        while (true)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                var link = await new StreamReader(pipe).ReadToEndAsync();
                if (link.StartsWith("valbelix://", StringComparison.OrdinalIgnoreCase)) await Dispatcher.InvokeAsync(() => HandleDeepLink(link));
            }
            catch (Exception ex)
            {
                ErrorReporter.Capture(ex, "App.ListenForLinks");
                await Task.Delay(1000);
            }
        }
    }

    /// <summary>Starts a manual recording, or stops the one running.</summary>
    public void ToggleRecording()
    {
        if (Coordinator.IsRecording)
        {
            Coordinator.StopManualOrAuto();
        }
        else
        {
            Coordinator.StartManual();
        }
    }

    /// <summary>
    /// The sign-in callback completes the sign-in; any other valbelix:// link brings the main window
    /// forward and opens its screen.
    /// </summary>
    public void HandleDeepLink(string uri)
    {
        if (uri.StartsWith(ValbeLixConfig.AuthCallbackUrl, StringComparison.OrdinalIgnoreCase))
        {
            _ = CompleteSignInAsync(uri);
            return;
        }

        if (MainWindow is not ValbeLix.App.MainWindow window)
        {
            return;
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
        window.NavigateToDeepLink(uri);
    }

    private async Task CompleteSignInAsync(string uri)
    {
        try
        {
            await Services.Auth.CompleteSignInAsync(new Uri(uri));
            Analytics.Capture(AnalyticsEvents.SigninCompleted);
            Dispatcher.Invoke(() => MainWindow?.Activate());
        }
        catch (Exception ex)
        {
            ErrorReporter.Capture(ex, "App.CompleteSignInAsync");
            Analytics.Capture(AnalyticsEvents.SigninFailed, new Dictionary<string, object> { ["error"] = ex.Message });
            Dispatcher.Invoke(() => { if (MainWindow is ValbeLix.App.MainWindow window) window.AuthError.Text = "Sign-in did not complete. Try again."; });
        }
    }
}
