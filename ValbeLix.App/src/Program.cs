using System.Windows;
using System.Windows.Media.Effects;
using Velopack;
using ValbeLix.Core;
using ValbeLix.Core.LocalAI;
using ValbeLix.Core.Services;

namespace ValbeLix.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Headless stdio MCP server — must preempt every WPF/Velopack path
        // below it. No UI here, so Analytics is configured without a client
        // or key.
        if (args is ["--mcp-serve"])
        {
            Analytics.Configure(null, null);
            // This blocks the STA main thread until the server finishes, and the server's result
            // becomes the process exit code.
            Environment.ExitCode = MCPServer.RunAsync().GetAwaiter().GetResult();
            return;
        }

        // Required so the Velopack installer can manage shortcuts, launch the app
        // after install, and refresh the taskbar icon on upgrade. Must run before
        // anything that might quit early.
        VelopackApp.Build().Run();

        // The App is built here by hand so the checks above run before any WPF application exists.
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
