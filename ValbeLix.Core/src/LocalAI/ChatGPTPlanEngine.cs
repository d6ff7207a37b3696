using System.Diagnostics;

namespace ValbeLix.Core.LocalAI;

/// <summary>
/// The "ChatGPT plan" provider: generation runs through the user's own Codex CLI
/// (`codex exec`), signed in with their ChatGPT account, so no key passes through ValbeLix.
/// </summary>
public static class ChatGPTPlanEngine
{
    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static string CodexHome =>
        Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } home ? home : Path.Combine(Home, ".codex");

    /// <summary>The CLI is installed and `codex login` has left its credentials file.</summary>
    public static bool IsLikelyConnected => FindCodex() is not null && File.Exists(Path.Combine(CodexHome, "auth.json"));

    /// <summary>
    /// Runs one non-interactive `codex exec` in a read-only sandbox inside an empty temp folder,
    /// with the instructions and input on standard input, and returns its final message.
    /// </summary>
    public static async Task<string> GenerateAsync(string instructions, string input, CancellationToken ct)
    {
        var codex = FindCodex() ?? throw new LocalAIException(
            "The Codex CLI was not found. Install it with npm i -g @openai/codex, then run codex login.");
        var folder = Path.Combine(Path.GetTempPath(), "valbelix-codex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var output = Path.Combine(folder, "last-message.txt");
        try
        {
            var info = new ProcessStartInfo
            {
                FileName = codex, WorkingDirectory = folder, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (var arg in new[] { "exec", "--skip-git-repo-check", "--sandbox", "read-only", "--color", "never", "--output-last-message", output })
                info.ArgumentList.Add(arg);
            if (BYOKSettings.Model(BYOKProvider.ChatGPTPlan) is { } model) { info.ArgumentList.Add("--model"); info.ArgumentList.Add(model); }
            info.ArgumentList.Add("-");

            using var process = Process.Start(info) ?? throw new LocalAIException("The Codex CLI could not be started.");
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            var stderr = process.StandardError.ReadToEndAsync(ct);
            await process.StandardInput.WriteAsync((instructions + "\n\n" + input).AsMemory(), ct).ConfigureAwait(false);
            process.StandardInput.Close();
            try { await process.WaitForExitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { try { process.Kill(entireProcessTree: true); } catch { } throw; }

            var text = File.Exists(output) ? await File.ReadAllTextAsync(output, ct).ConfigureAwait(false) : await stdout.ConfigureAwait(false);
            if (process.ExitCode != 0)
            {
                var error = (await stderr.ConfigureAwait(false)).Trim();
                throw new LocalAIException("The Codex CLI failed (exit " + process.ExitCode + "). " +
                    (error.Length > 0 ? error[^Math.Min(500, error.Length)..] : "Run codex login and try again."));
            }
            return text.Trim();
        }
        finally
        {
            try { Directory.Delete(folder, recursive: true); } catch { }
        }
    }

    /// <summary>npm's global folder first, then PATH; .cmd before .exe, as npm installs a .cmd shim.</summary>
    private static string? FindCodex()
    {
        var candidates = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", "codex.cmd"),
        };
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = dir.Trim().Trim('"');
            if (trimmed.Length == 0) continue;
            candidates.Add(Path.Combine(trimmed, "codex.cmd"));
            candidates.Add(Path.Combine(trimmed, "codex.exe"));
            if (!OperatingSystem.IsWindows()) candidates.Add(Path.Combine(trimmed, "codex"));
        }
        return candidates.FirstOrDefault(path =>
        {
            try { return File.Exists(path); }
            catch { return false; }
        });
    }
}
