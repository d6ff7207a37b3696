namespace ValbeLix.App.Services;

/// <summary>A client ValbeLix can wire itself into.</summary>
public enum MCPClient { ClaudeDesktop, ClaudeCode, Cursor, Codex, Windsurf, GeminiCli }

/// <summary>What ValbeLix can tell about the state of an MCP connection on this machine.</summary>
public enum MCPConnectionState
{
    /// <summary>No supported client is installed.</summary>
    NotInstalled,
    /// <summary>The client is installed but ValbeLix isn't wired into it.</summary>
    Disconnected,
    /// <summary>ValbeLix is wired into the installed client(s).</summary>
    Connected,
}
