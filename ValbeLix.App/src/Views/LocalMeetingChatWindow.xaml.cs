/*
 * Shows a prompt and lets the user send it to an AI app that is connected to the meeting archive.
 * When the window loads, RenderConnectionsAsync checks each MCPClient value, then picks a primary
 * client for the "Ask in" button and adds one status row per connected client. The button handlers
 * either copy the prompt, start a client (through a URL that carries the prompt, or through an
 * executable with the prompt on the clipboard), or close the window and hand over to the MCP
 * settings callback. _primaryClient is set during loading and read later by OnAskInClient.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ValbeLix.App.Services;

namespace ValbeLix.App.Views;

public partial class LocalMeetingChatWindow : Window
{
    /// <summary>
    /// Callback from the owner that opens the MCP settings; it is called only after this window has
    /// closed.
    /// </summary>
    private readonly Action _openMcpSettings;
    /// <summary>
    /// Set by RenderConnectionsAsync; stays null when no connected client has a prompt URI or an
    /// executable, so OnAskInClient then does nothing.
    /// </summary>
    private MCPClient? _primaryClient;

    public LocalMeetingChatWindow(string prompt, Action openMcpSettings)
    {
        _openMcpSettings = openMcpSettings;
        InitializeComponent();
        PromptText.Text = prompt;
        // Detection runs after the window is shown, so the spinner stays visible until every
        // client has been checked.
        Loaded += async (_, _) => await RenderConnectionsAsync();
    }

    private async Task RenderConnectionsAsync()
    {
        var connected = new List<MCPClient>();
        // Clients are checked one after another, so the total wait is the sum of each detection.
        foreach (var client in Enum.GetValues<MCPClient>())
        {
            try
            {
                // An exception from one client is swallowed here, so it cannot stop the other
                // clients from being checked.
                if (await MCPClientConnectors.DetectAsync(client) == MCPConnectionState.Connected)
                {
                    connected.Add(client);
                }
            }
            catch
            {
                // A client whose detection fails is treated as not connected.
            }
        }

        ClientSpinner.Visibility = Visibility.Collapsed;
        // The status text is set every time, but it is only visible when the connected list is
        // empty.
        ClientStatus.Visibility = connected.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClientStatus.Text = "No AI app is connected to your meeting archive yet.";

        // If several apps are connected, the first that can take a prompt
        // (web URL first, then desktop app) gets the dedicated button.
        _primaryClient = connected.Where(client => MCPClientConnectors.PromptUri(client, "x") is not null)
                             .Select(client => (MCPClient?)client)
                             .FirstOrDefault()
                         ?? connected.Where(client => MCPClientConnectors.ApplicationPath(client) is not null)
                             .Select(client => (MCPClient?)client)
                             .FirstOrDefault();
        // The button only appears when the chosen client has a prompt URI or an executable;
        // otherwise the setup button keeps its original content and style.
        if (_primaryClient is { } primary
            && (MCPClientConnectors.PromptUri(primary, "x") is not null
                || MCPClientConnectors.ApplicationPath(primary) is not null))
        {
            AskInClientButton.Content = "Ask in " + MCPClientConnectors.DisplayName(primary);
            AskInClientButton.Visibility = Visibility.Visible;
            SetUpMcpButton.Content = "MCP settings";
            // Removes the locally set Style so the setup button falls back to its default look
            // while the "Ask in" button is shown next to it.
            SetUpMcpButton.ClearValue(StyleProperty);
            SetUpMcpButton.Margin = new Thickness(8, 0, 0, 0);
        }

        foreach (var client in connected)
        {
            ConnectedClientsPanel.Children.Add(BuildClientRow(client));
        }
    }

    private Border BuildClientRow(MCPClient client)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // FindResource throws if the key is missing, so these brush keys must exist in the
        // application resources.
        var dot = new Ellipse { Width = 7, Height = 7, Fill = ResourceBrush("FgSuccess"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0) };
        grid.Children.Add(dot);

        // Uses the same probe order as the primary choice: prompt URI first, then executable, then
        // copy and paste by hand.
        var text = new TextBlock
        {
            Text = MCPClientConnectors.PromptUri(client, "x") is not null
                ? MCPClientConnectors.DisplayName(client) + " is connected. Opens with your question filled in."
                : MCPClientConnectors.ApplicationPath(client) is not null
                    ? MCPClientConnectors.DisplayName(client) + " is connected. Opens with the prompt on your clipboard."
                    : MCPClientConnectors.DisplayName(client) + " is connected. Copy the prompt and paste it there.",
            Foreground = ResourceBrush("Fg2"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        if (MCPClientConnectors.ApplicationPath(client) is { } executable)
        {
            // Tag carries the executable path, and OnOpenClient reads it back from the clicked
            // button.
            var open = new Button { Content = "Open " + MCPClientConnectors.DisplayName(client), Tag = executable, Padding = new Thickness(9, 4, 9, 4), Margin = new Thickness(10, 0, 0, 0) };
            open.Click += OnOpenClient;
            Grid.SetColumn(open, 2);
            grid.Children.Add(open);
        }

        return new Border
        {
            Background = ResourceBrush("Bg2"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 0, 0, 6),
            Child = grid
        };
    }

    private async void OnCopy(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(PromptText.Text);
        CopyButton.Content = "Copied";
        // After two seconds the label goes back to "Copy", but only if the window is still loaded.
        await Task.Delay(TimeSpan.FromSeconds(2));
        if (IsLoaded)
        {
            CopyButton.Content = "Copy";
        }
    }

    private void OnOpenClient(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string executable })
        {
            return;
        }

        try
        {
            // The window closes only when the start succeeds; on failure it stays open behind the
            // warning.
            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
            Close();
        }
        catch
        {
            MessageBox.Show("ValbeLix could not open that app.", "ValbeLix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnSetUpMcp(object sender, RoutedEventArgs e)
    {
        // Closes first, so the settings view does not open underneath this window.
        Close();
        _openMcpSettings();
    }

    private void OnAskInClient(object sender, RoutedEventArgs e)
    {
        if (_primaryClient is not { } client)
        {
            return;
        }

        try
        {
            // Here the real prompt is used instead of the "x" probe, so the URI that is built
            // carries the user's text.
            var prompt = PromptText.Text;
            // A web client takes the prompt in its URL, so there is nothing to
            // paste. A desktop client opens without a way to be handed text, so
            // the prompt goes on the clipboard instead.
            if (MCPClientConnectors.PromptUri(client, prompt) is { } uri)
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            else if (MCPClientConnectors.ApplicationPath(client) is { } executable)
            {
                Clipboard.SetText(prompt);
                Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
            }
            // If the client has neither route, the window still closes without starting anything.
            Close();
        }
        catch
        {
            MessageBox.Show("ValbeLix could not open that app.", "ValbeLix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private static Brush ResourceBrush(string key) => (Brush)Application.Current.FindResource(key);
}
