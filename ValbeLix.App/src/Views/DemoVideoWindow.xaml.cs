using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using ValbeLix.Core.Diagnostics;

namespace ValbeLix.App.Views;

// The onboarding demo: plays the preview video (HLS) in an embedded WebView2
// sitting alongside the app's main window.
public partial class DemoVideoWindow : Window
{
    private const string VirtualHost = "demo.valbelix";
    private const string VideoUrl =
        "https://media.example/storage/v1/object/public/public_files/onboarding/mac_app_onboarding_video/master.m3u8";
    private readonly Action _onEndDemo;
    private Window? _main;
    private Rect _originalMainBounds;
    private WindowState _originalMainState;
    private bool _movedMain;
    private bool _ended;

    // HLS playback runs through hls.js from a CDN, with native HLS as a fallback.
    private const string HostPageHtml = """
        <!doctype html><html><head><meta name="color-scheme" content="light">
        <style>html,body{margin:0;height:100%;background:#000;overflow:hidden}
        video{width:100%;height:100%;object-fit:contain}</style></head><body>
        <video id="v" controls playsinline></video>
        <script src="https://cdn.jsdelivr.net/npm/hls.js@1/dist/hls.min.js"></script>
        <script>
          const src = '__VIDEO_URL__';
          const video = document.getElementById('v');
          try {
            if (window.Hls && Hls.isSupported()) {
              const hls = new Hls();
              hls.on(Hls.Events.ERROR, (_, data) => {
                if (data.fatal) document.title = 'error: hls ' + data.type + ': ' + data.details;
              });
              hls.loadSource(src);
              hls.attachMedia(video);
            } else if (video.canPlayType('application/vnd.apple.mpegurl')) {
              video.src = src; // native HLS fallback
            } else {
              document.title = 'error: HLS playback unsupported';
            }
          } catch (e) { document.title = 'error: ' + e.message; }
        </script></body></html>
        """;

    public DemoVideoWindow(Action onEndDemo)
    {
        _onEndDemo = onEndDemo;
        InitializeComponent();
        Loaded += async (_, _) => await InitWebAsync();
        Closed += (_, _) => EndDemo();
    }

    // Place the demo window with the main window beside it; on a narrow display
    // move that window to the right half and give this one the left half.
    public void ShowRelativeTo(Window main)
    {
        _main = main;
        Owner = main;
        // Screen.WorkingArea is in device pixels while WPF positions are in device-independent
        // units, so each edge is divided by the main window's DPI scale.
        double scale = VisualTreeHelper.GetDpi(main).DpiScaleX;
        System.Drawing.Rectangle wa = System.Windows.Forms.Screen.FromHandle(
            new WindowInteropHelper(main).Handle).WorkingArea;
        double areaLeft = wa.X / scale, areaTop = wa.Y / scale;
        double areaWidth = wa.Width / scale, areaHeight = wa.Height / scale;

        // Split the screen between the two windows whenever the display is too narrow
        // for a side-by-side at the demo's own size.
        if (areaWidth < 1600)
        {
            // Split the screen: main window on the right half, intro video on the
            // left half at 16:9.
            _originalMainState = main.WindowState;
            // Capture the restore target before the window is forced to Normal below; when
            // maximized or minimized, RestoreBounds holds the normal-state rectangle to come back
            // to.
            _originalMainBounds = main.WindowState == WindowState.Normal
                ? new Rect(main.Left, main.Top, main.Width, main.Height)
                : main.RestoreBounds;
            _movedMain = true;

            // Half the usable width each, minus a gutter — both sit within one display.
            double half = Math.Floor((areaWidth - 8) / 2);

            // 16:9 from that width plus 100 px for the window chrome, capped to fit vertically.
            // Example: a 1280-wide area gives half = 636, so h = floor(636 * 9 / 16) + 100 = 457,
            // unless the area is shorter than that.
            double h = Math.Min(Math.Floor(half * 9 / 16) + 100, areaHeight);

            Left = areaLeft;
            Top = areaTop + (areaHeight - h) / 2;
            Width = half;
            Height = h;

            // The main window takes the right half.
            main.WindowState = WindowState.Normal;
            // The 8 px gutter sits between the two halves; with half floored, both windows plus
            // the gutter never exceed the area width.
            main.Left = areaLeft + half + 8;
            main.Top = areaTop;
            main.Width = half;
            main.Height = areaHeight;
        }
        else
        {
            // Spacious display: lay the demo window to the left of the main one, untouched.
            bool normal = main.WindowState == WindowState.Normal;
            double mainLeft = normal ? main.Left : areaLeft;
            double mainTop = normal ? main.Top : areaTop;
            double mainHeight = normal ? main.Height : areaHeight;
            // Clamped to the work area so a main window near the left edge doesn't push the demo
            // off screen; in that case the two overlap.
            Left = Math.Max(areaLeft, mainLeft - Width - 8);
            Top = Math.Max(areaTop, mainTop + (mainHeight - Height) / 2);
        }
        Show();
    }

    private async Task InitWebAsync()
    {
        try
        {
            await Web.EnsureCoreWebView2Async();
            var webView = Web.CoreWebView2;
            webView.DocumentTitleChanged += (_, _) =>
            {
                string title = webView.DocumentTitle;
                // The page reports failures by setting the document title with this prefix; any
                // other title change is ignored.
                if (title.StartsWith("error:", StringComparison.Ordinal))
                {
                    ErrorReporter.Capture(
                        new InvalidOperationException(title), "DemoVideoWindow.WebPage");
                }
            };
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ValbeLix", "webhost");
            Directory.CreateDirectory(folder);
            // The page is rewritten on every open so the embedded URL always matches VideoUrl.
            File.WriteAllText(Path.Combine(folder, "demo.html"),
                HostPageHtml.Replace("__VIDEO_URL__", VideoUrl));
            webView.SetVirtualHostNameToFolderMapping(
                VirtualHost, folder, CoreWebView2HostResourceAccessKind.Allow);
            webView.Navigate($"https://{VirtualHost}/demo.html");
        }
        catch (Exception ex)
        {
            // A failed WebView2 start leaves the window open with an empty view; only the report
            // records it.
            ErrorReporter.Capture(ex, "DemoVideoWindow.InitWeb");
        }
    }

    private void OnEndDemo(object sender, RoutedEventArgs e) => Close();

    private void EndDemo()
    {
        // Closing runs this through the Closed handler, and the flag keeps the restore and the
        // callback to a single run.
        if (_ended)
        {
            return;
        }
        _ended = true;

        // Put the main window back where it was before releasing the WebView2.
        if (_movedMain && _main is { } main)
        {
            // Bounds are restored while still Normal, then the saved state is reapplied, so a
            // maximized main window remembers these bounds as its restore size.
            main.Left = _originalMainBounds.X;
            main.Top = _originalMainBounds.Y;
            main.Width = _originalMainBounds.Width;
            main.Height = _originalMainBounds.Height;
            main.WindowState = _originalMainState;
        }
        // Dispose errors are swallowed so the main window is still handed back to the caller
        // through the callback.
        try { Web.Dispose(); } catch { }
        _onEndDemo();
    }
}
