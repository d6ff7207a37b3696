/*
 * Adds, detects and removes a "valbelix" MCP server entry for several client apps, choosing one of
 * three mechanisms by client. Claude Code is driven through its own `claude mcp` command, run as a
 * child process with a timeout. Codex is handled by plain-text edits to a TOML file, and the
 * remaining clients by editing the "mcpServers" object in a JSON settings file. Detection first
 * checks that the client looks installed, using folders or commands, then looks for the entry
 * where Connect would write it. Every file write goes through AtomicWrite, which writes a sibling
 * temp file and moves it over the target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ValbeLix.App.Services;

/// <summary>
/// One-click setup for the client apps the ValbeLix MCP integration
/// works with — Claude Desktop, Cursor, Windsurf, Gemini CLI, Codex CLI and
/// Claude Code. Each entry points the client's own MCP configuration at a
/// <c>ValbeLix.exe --mcp-serve</c> bridge.
///
/// Only ValbeLix's own entry changes, other entries survive, and a file
/// that cannot be parsed is left untouched rather than overwritten.
/// </summary>
public static class MCPClientConnectors
{
    /// <summary>
    /// The key under "mcpServers" in JSON configs and the name given to the claude command; the
    /// Codex header and the removal regex spell it separately, so a rename must change all three.
    /// </summary>
    private const string EntryName = "valbelix";
    /// <summary>
    /// Matched as a plain ordinal substring anywhere in the file, so the same text inside a TOML
    /// comment also counts as present.
    /// </summary>
    private const string CodexHeader = "[mcp_servers.valbelix]";

    /// <summary>
    /// These folder properties are looked up again on every access rather than cached.
    /// </summary>
    private static string Home =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    private static string Roaming =>
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static string Local =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>The executable every client launches.</summary>
    public static string ServerCommand =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ValbeLix.exe");

    /// <summary>
    /// The quoted path keeps a path with spaces as one argument when a user pastes this into a
    /// client by hand.
    /// </summary>
    public static string ManualCommand => $"\"{ServerCommand}\" --mcp-serve";

    /// <summary>
    /// Cursor and Windsurf fall to the default, where the enum member name is already the display
    /// text.
    /// </summary>
    public static string DisplayName(MCPClient client) => client switch
    {
        MCPClient.ClaudeDesktop => "Claude Desktop",
        MCPClient.ClaudeCode    => "Claude Code",
        MCPClient.Codex         => "Codex CLI",
        MCPClient.GeminiCli     => "Gemini CLI",
        _                       => client.ToString(),
    };

    /// <summary>
    /// A prompt → the client's own prefilled-chat URI. Only Claude Desktop
    /// has one (<c>claude://claude.ai/new?q=</c>); other clients get null.
    /// </summary>
    public static System.Uri? PromptUri(MCPClient client, string prompt) =>
        client == MCPClient.ClaudeDesktop
            ? new System.Uri("claude://claude.ai/new?q=" + System.Uri.EscapeDataString(prompt))
            : null;

    /// <summary>
    /// Tries each listed spelling in order and returns the first file that exists; CLI clients, and
    /// desktop clients with no match, get null.
    /// </summary>
    public static string? ApplicationPath(MCPClient client) => client switch
    {
        MCPClient.ClaudeDesktop => new[]
        {
            Path.Combine(Local, "AnthropicClaude", "Claude.exe"),
            Path.Combine(Local, "AnthropicClaude", "claude.exe"),
            Path.Combine(Local, "Programs", "Claude", "Claude.exe"),
        }.FirstOrDefault(File.Exists),
        MCPClient.Cursor => new[]
        {
            Path.Combine(Local, "Programs", "cursor", "Cursor.exe"),
            Path.Combine(Local, "Programs", "Cursor", "Cursor.exe"),
        }.FirstOrDefault(File.Exists),
        MCPClient.Windsurf => new[]
        {
            Path.Combine(Local, "Programs", "Windsurf", "Windsurf.exe"),
            Path.Combine(Local, "Windsurf", "Windsurf.exe"),
        }.FirstOrDefault(File.Exists),
        _ => null,
    };

    public static async Task<MCPConnectionState> DetectAsync(MCPClient client)
    {
        // For Claude Code, IsInstalled already ran ClaudeBinary; the lookup below repeats it to
        // get the path itself.
        if (!IsInstalled(client)) return MCPConnectionState.NotInstalled;

        if (client == MCPClient.ClaudeCode)
        {
            var claude = ClaudeBinary();
            if (claude is null) return MCPConnectionState.NotInstalled;
            // Exit code 0 is taken to mean the entry exists. Any failure reads as Disconnected,
            // but a timeout throws TimeoutException from RunAsync.
            var result = await RunAsync(claude, ["mcp", "get", EntryName], TimeSpan.FromSeconds(15));
            return result.ExitCode == 0 ? MCPConnectionState.Connected : MCPConnectionState.Disconnected;
        }
        if (client == MCPClient.Codex)
        {
            // A missing file and a file without the header both count as Disconnected. The check
            // does not parse TOML.
            var text = File.Exists(CodexConfig) ? await File.ReadAllTextAsync(CodexConfig) : "";
            // For example, a config.toml that holds only other servers gives Disconnected.
            return text.Contains(CodexHeader, StringComparison.Ordinal)
                ? MCPConnectionState.Connected : MCPConnectionState.Disconnected;
        }

        // Only the four JSON clients get a path here; any other value falls through as
        // Disconnected.
        var path = ConfigPath(client);
        var servers = path is null ? null : ReadServers(path);
        // A config that is missing, corrupt or has no "mcpServers" object reads as Disconnected,
        // because ReadServers returns null.
        return servers?.ContainsKey(EntryName) == true
            ? MCPConnectionState.Connected : MCPConnectionState.Disconnected;
    }

    /// <exception cref="InvalidOperationException">Client config is corrupt or the CLI refused.</exception>
    public static async Task ConnectAsync(MCPClient client)
    {
        // No installation check runs first, so connecting a JSON client creates its config folder
        // and file if they are missing.
        if (client == MCPClient.ClaudeCode)
        {
            var claude = ClaudeBinary() ?? throw new InvalidOperationException("Claude Code's command was not found.");
            // Everything after "--" is ValbeLix's own command line rather than options for the
            // claude command.
            var result = await RunAsync(claude, ["mcp", "add", EntryName, "-s", "user", "--", ServerCommand, "--mcp-serve"], TimeSpan.FromSeconds(30));
            // The exception message is whatever the command wrote to standard error, which may be
            // empty.
            if (result.ExitCode != 0) throw new InvalidOperationException(result.Error);
        }
        else if (client == MCPClient.Codex) WriteCodexEntry();
        else WriteJsonEntry(ConfigPath(client)!);
    }

    /// <exception cref="InvalidOperationException">Client config is corrupt or the CLI refused.</exception>
    public static async Task DisconnectAsync(MCPClient client)
    {
        if (client == MCPClient.ClaudeCode)
        {
            var claude = ClaudeBinary();
            // A missing claude command is treated as nothing to remove, whereas ConnectAsync
            // throws in the same case.
            if (claude is null) return;
            var result = await RunAsync(claude, ["mcp", "remove", EntryName, "-s", "user"], TimeSpan.FromSeconds(30));
            if (result.ExitCode != 0) throw new InvalidOperationException(result.Error);
        }
        else if (client == MCPClient.Codex) RemoveCodexEntry();
        else RemoveJsonEntry(ConfigPath(client)!);
    }

    // MARK: - Locations and presence

    private static string? ConfigPath(MCPClient client) => client switch
    {
        MCPClient.ClaudeDesktop => Path.Combine(Roaming, "Claude", "claude_desktop_config.json"),
        MCPClient.Cursor        => Path.Combine(Home, ".cursor", "mcp.json"),
        MCPClient.Windsurf      => Path.Combine(Home, ".codeium", "windsurf", "mcp_config.json"),
        MCPClient.GeminiCli     => Path.Combine(Home, ".gemini", "settings.json"),
        _                       => null,
    };
    private static string CodexConfig => Path.Combine(Home, ".codex", "config.toml");

    /// <summary>Checks known folders as well as commands, since a CLI may be missing from PATH.</summary>
    private static bool IsInstalled(MCPClient client) => client switch
    {
        MCPClient.ClaudeDesktop => Directory.Exists(Path.Combine(Roaming, "Claude"))
                                   || Directory.Exists(Path.Combine(Local, "AnthropicClaude")),
        MCPClient.Cursor        => Directory.Exists(Path.Combine(Home, ".cursor")),
        MCPClient.Windsurf      => Directory.Exists(Path.Combine(Home, ".codeium", "windsurf")),
        MCPClient.GeminiCli     => Directory.Exists(Path.Combine(Home, ".gemini")) || FindCommand("gemini") is not null,
        MCPClient.Codex         => Directory.Exists(Path.Combine(Home, ".codex")) || FindCommand("codex") is not null,
        MCPClient.ClaudeCode    => ClaudeBinary() is not null,
        _                       => false,
    };

    // MARK: - mcpServers JSON

    private static JsonObject? ReadServers(string path)
    {
        try
        {
            // AsObject throws for a root that is an array or value, and the catch below turns
            // that, a missing file or bad JSON into null.
            var root = JsonNode.Parse(File.ReadAllText(path))?.AsObject();
            // A "mcpServers" value that is not an object, such as an array, also yields null.
            return root?["mcpServers"] as JsonObject;
        }
        catch { return null; }
    }

    private static void WriteJsonEntry(string path)
    {
        // Used when the file is missing or only whitespace, giving
        // {"mcpServers":{"valbelix":{...}}} as the whole file.
        var root = new JsonObject();
        if (File.Exists(path))
        {
            var text = File.ReadAllText(path);
            if (text.Trim().Length > 0)
            {
                // A literal JSON null parses to null and hits the inner throw; both that and parse
                // errors are rewrapped below with the file name.
                try { root = JsonNode.Parse(text)?.AsObject() ?? throw new InvalidOperationException("The file is not a JSON object."); }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"{Path.GetFileName(path)} could not be read as JSON, so it was left unchanged. " +
                        $"Fix or move it and try again. ({ex.Message})", ex);
                }
            }
        }
        // A "mcpServers" value that exists but is not an object is replaced by an empty object, so
        // its old contents are dropped.
        if (root["mcpServers"] is not JsonObject servers) { servers = new JsonObject(); }
        // Any earlier valbelix entry is overwritten, so reconnecting points it at the current
        // executable; sibling entries are untouched.
        servers[EntryName] = new JsonObject { ["command"] = ServerCommand, ["args"] = new JsonArray("--mcp-serve") };
        root["mcpServers"] = servers;

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The whole document is reserialized with indentation, so the file's original layout and
        // spacing are not kept.
        AtomicWrite(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Every failure, from a missing file to a failed write, is swallowed, so this never throws.
    /// </summary>
    private static void RemoveJsonEntry(string path)
    {
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(path))?.AsObject();
            // Returns before writing when there is no entry to remove, leaving the file
            // byte-for-byte as it was.
            if (root?["mcpServers"] is not JsonObject servers || !servers.Remove(EntryName)) return;
            AtomicWrite(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    // MARK: - Codex TOML

    private static void WriteCodexEntry()
    {
        var text = File.Exists(CodexConfig) ? File.ReadAllText(CodexConfig) : "";
        // Unlike the JSON path, an existing entry is left as is, so a moved executable is not
        // picked up by reconnecting.
        if (text.Contains(CodexHeader, StringComparison.Ordinal)) return; // already present

        if (text.Length > 0 && !text.EndsWith('\n')) text += "\n";
        // TOML basic strings treat backslash and quote as escapes. For example,
        // C:\Apps\ValbeLix.exe is written as C:\\Apps\\ValbeLix.exe.
        var command = ServerCommand.Replace("\\", "\\\\").Replace("\"", "\\\"");
        // Appends, for example, a blank line, the header, command = "C:\\Apps\\ValbeLix.exe" and
        // args = ["--mcp-serve"].
        text += $"\n{CodexHeader}\ncommand = \"{command}\"\nargs = [\"--mcp-serve\"]\n";
        Directory.CreateDirectory(Path.GetDirectoryName(CodexConfig)!);
        AtomicWrite(CodexConfig, text);
    }

    private static void RemoveCodexEntry()
    {
        if (!File.Exists(CodexConfig)) return;
        var text = File.ReadAllText(CodexConfig);
        // Our table header and its lines up to the next table header.
        const string pattern = @"(?m)^[ \t]*\[mcp_servers\.valbelix\][ \t]*\r?\n(?:^(?![ \t]*\[)[^\r\n]*(?:\r?\n|$))*";
        // Removes the header line and following lines until one whose first non-blank character is
        // "[", then trims trailing whitespace and ends the text with exactly one newline.
        var updated = Regex.Replace(text, pattern, "").TrimEnd() + "\n";
        // If no block matched but the old text ended in other whitespace, the normalized ending
        // still differs and the file is rewritten.
        if (updated != text) AtomicWrite(CodexConfig, updated);
    }

    // MARK: - Commands and processes

    private static string? ClaudeBinary() => FindCommand("claude");

    /// <summary>
    /// Search order is the npm global folder, ~/.local/bin, then each PATH entry, checking .cmd
    /// before .exe; the first existing file wins.
    /// </summary>
    private static string? FindCommand(string name)
    {
        var candidates = new List<string>
        {
            Path.Combine(Roaming, "npm", name + ".cmd"),
            Path.Combine(Roaming, "npm", name + ".exe"),
            Path.Combine(Home, ".local", "bin", name + ".exe"),
        };
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // PATH entries may be quoted, as in "C:\Program Files\tool", so surrounding quotes and
            // spaces are removed first.
            var trimmed = dir.Trim().Trim('"');
            if (trimmed.Length == 0) continue;
            candidates.Add(Path.Combine(trimmed, name + ".cmd"));
            candidates.Add(Path.Combine(trimmed, name + ".exe"));
        }
        return candidates.FirstOrDefault(path =>
        {
            // Any exception from the check counts as not found, so one bad candidate does not stop
            // the search.
            try { return File.Exists(path); }
            catch { return false; }
        });
    }

    private sealed record ProcessResult(int ExitCode, string Output, string Error);

    private static async Task<ProcessResult> RunAsync(string executable, string[] args, TimeSpan timeout)
    {
        var info = new ProcessStartInfo
        {
            FileName = executable, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);

        using var process = Process.Start(info) ?? throw new InvalidOperationException("Could not start client command.");
        // One token bounds the output reads and the wait together, so the timeout covers the whole
        // run.
        using var cts = new CancellationTokenSource(timeout);
        // Both streams are drained before waiting, so a child that fills one pipe cannot stall
        // while WaitForExitAsync waits on it.
        var output = process.StandardOutput.ReadToEndAsync(cts.Token);
        var error = process.StandardError.ReadToEndAsync(cts.Token);
        try { await process.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree so any processes the command started also end; a failed
            // kill is ignored before the timeout is reported.
            try { process.Kill(entireProcessTree: true); } catch { }
            throw new TimeoutException("Client command timed out.");
        }
        // The process has exited here, so the pending reads finish once the remaining pipe
        // contents are read.
        return new ProcessResult(process.ExitCode, await output, await error);
    }

    private static void AtomicWrite(string path, string contents)
    {
        // The temp file sits next to the target, so the move stays within one folder; a leftover
        // temp file is overwritten on the next write.
        var temp = path + ".valbelix.tmp";
        File.WriteAllText(temp, contents);
        // Readers see either the old or the new contents, never a partly written config.
        File.Move(temp, path, overwrite: true);
    }
}
