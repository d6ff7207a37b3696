using System.Text.Json;

namespace ValbeLix.Core.Backend
{
    /// <summary>One SSE block from a Supabase Edge Function stream.</summary>
    public sealed record ChatStreamEvent(string Event, JsonElement Data);
}
