/*
 * A banner that is visible only while LocalAISettings.IsOfflineMode is true, with its layout built
 * in code: an icon docked left beside a stack holding the caller-set message and an optional link
 * line. ShowMcpLink fills that line with a hyperlink that passes "settings/mcp" to the caller's
 * navigate callback, and Refresh re-reads the mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ValbeLix.Core.LocalAI;

namespace ValbeLix.App.Controls;

/// <summary>Banner shown while Private mode is on.</summary>
public sealed class PrivateModeNotice : Border
{
    private readonly TextBlock _text = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Starts collapsed so the link line takes no space until ShowMcpLink is called.
    /// </summary>
    private readonly TextBlock _link = new() { FontSize = 12, Margin = new Thickness(0, 3, 0, 0), Visibility = Visibility.Collapsed };

    public PrivateModeNotice()
    {
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(12, 8, 12, 8);
        Margin = new Thickness(0, 0, 0, 14);
        // The brushes are looked up once here and assigned as values, so they do not follow later
        // resource changes.
        Background = (Brush)Application.Current.FindResource("Bg2");

        _text.Foreground = (Brush)Application.Current.FindResource("Fg2");
        _link.Foreground = (Brush)Application.Current.FindResource("FgAccent");

        var panel = new DockPanel();
        var icon = new TextBlock { Text = "\uEB61", FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 13, Foreground = (Brush)Application.Current.FindResource("Fg3"), Margin = new Thickness(0, 1, 8, 0), VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(icon, Dock.Left);
        panel.Children.Add(icon);
        var stack = new StackPanel();
        stack.Children.Add(_text);
        stack.Children.Add(_link);
        panel.Children.Add(stack);
        Child = panel;
        // Sets the initial visibility from the current mode.
        Refresh();
    }

    /// <summary>Shows a link that navigates to the MCP settings page.</summary>
    public void ShowMcpLink(Action<string> navigate)
    {
        var link = new Hyperlink(new Run("Ask from an AI app connected through MCP instead"))
        {
            Foreground = _link.Foreground,
            TextDecorations = null,
        };
        link.Click += (_, _) => navigate("settings/mcp");
        // Clearing first means repeated calls replace the link instead of adding a second one.
        _link.Inlines.Clear();
        _link.Inlines.Add(link);
        _link.Visibility = Visibility.Visible;
    }

    public string Text { get => _text.Text; set => _text.Text = value; }

    /// <summary>Re-reads the mode — for pages that stay alive across a mode flip.</summary>
    public void Refresh() => Visibility = LocalAISettings.IsOfflineMode ? Visibility.Visible : Visibility.Collapsed;
}
