using System.Text;

namespace ValbeLix.Core.Stores;

/// <summary>What the chat was opened for: setting a new goal, or planning
/// the given goals.</summary>
public sealed record ChatEntryIntent(ChatEntryIntentKind Kind, IReadOnlyList<string> GoalTitles)
{
    public static ChatEntryIntent SetGoal() =>
        new(ChatEntryIntentKind.SetGoal, Array.Empty<string>());

    /// <summary>Blank titles are dropped.</summary>
    public static ChatEntryIntent PlanGoal(IEnumerable<string> titles) =>
        new(ChatEntryIntentKind.PlanGoal, titles.Where(title => !string.IsNullOrWhiteSpace(title)).ToList());
}

/// <summary>A read-only copy of one streamed content block.</summary>
public sealed class StreamingBlockSnapshot
{
    public required string Type { get; init; }
    public required string Text { get; init; }
    public string? ToolName { get; init; }
    /// <summary>
    /// Same default as Block.ToolStatus, so a snapshot mirrors a fresh block.
    /// </summary>
    public string ToolStatus { get; init; } = "pending_input";
}

/// <summary>The assistant reply being streamed, assembled block by block.
/// Writers and readers may run on different threads, so the block list is
/// guarded by a lock and read through snapshots.</summary>
public sealed class StreamingMessage
{
    private readonly object _lock = new();
    private readonly List<Block> _blocks = new();

    public Guid? ConversationId { get; internal set; }
    public string? AssistantMessageId { get; internal set; }
    public string? ConversationTitle { get; internal set; }
    public string? Error { get; internal set; }
    /// <summary>
    /// True from construction, so a reply is treated as streaming before its first block arrives.
    /// </summary>
    public bool IsStreaming { get; internal set; } = true;

    public IReadOnlyList<StreamingBlockSnapshot> Blocks
    {
        get
        {
            lock (_lock)
            {
                // Text is copied to a string under the lock, so readers never see a StringBuilder
                // mid-append.
                return _blocks.Select(b => new StreamingBlockSnapshot
                {
                    Type = b.Type,
                    Text = b.Text.ToString(),
                    ToolName = b.ToolName,
                    ToolStatus = b.ToolStatus,
                }).ToList();
            }
        }
    }

    internal void StartBlock(int index, string type, string? toolUseId, string? toolName)
    {
        lock (_lock)
        {
            // Index is the stream's own block number, not the list position. Duplicates are
            // allowed, and lookups take the last one.
            _blocks.Add(new Block { Index = index, Type = type, ToolUseId = toolUseId, ToolName = toolName });
        }
    }

    /// <summary>Appends text to the block with the given index, or to the last
    /// block when none matches.</summary>
    internal void AppendDelta(int index, string text)
    {
        lock (_lock)
        {
            // A delta for an unknown index goes to the newest block. One arriving before any block
            // is dropped.
            var block = _blocks.LastOrDefault(b => b.Index == index) ?? _blocks.LastOrDefault();
            if (block == null) return;
            block.Text.Append(text);
        }
    }

    /// <summary>Updates a tool block's status, adding a tool block when none
    /// is found.</summary>
    internal void SetToolStatus(string? toolUseId, string? toolName, string status)
    {
        lock (_lock)
        {
            var block = FindToolBlock(toolUseId);
            if (block == null)
            {
                // A status for a tool never started gets a synthesized block whose Index is its
                // list position at that moment.
                block = new Block { Index = _blocks.Count, Type = "tool_use", ToolUseId = toolUseId, ToolName = toolName };
                _blocks.Add(block);
            }
            // A null or empty name keeps the one already set.
            if (toolName is { Length: > 0 }) block.ToolName = toolName;
            block.ToolStatus = status;
        }
    }

    /// <summary>The tool block with this id, else the last tool block still
    /// pending or running. Called under the lock.</summary>
    private Block? FindToolBlock(string? toolUseId)
    {
        if (toolUseId is { Length: > 0 })
        {
            var byId = _blocks.LastOrDefault(b => b.Type == "tool_use" && b.ToolUseId == toolUseId);
            if (byId != null) return byId;
        }
        // Without a matching id, the update goes to the most recent tool block still
        // "pending_input" or "running". Blocks in any other status are never picked.
        return _blocks.LastOrDefault(b => b.Type == "tool_use" && b.ToolStatus is "pending_input" or "running");
    }

    private sealed class Block
    {
        public int Index;
        public string? ToolUseId;
        public string? ToolName;
        public string Type = "text";
        public readonly StringBuilder Text = new();
        public string ToolStatus = "pending_input";
    }
}
