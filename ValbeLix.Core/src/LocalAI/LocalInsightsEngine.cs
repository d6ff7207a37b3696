using System.Text.Json;
using ValbeLix.Core.Models;
using ValbeLix.Core.Services;

namespace ValbeLix.Core.LocalAI;

/// <summary>Decoded local-insights response plus the model's meeting classification.</summary>
public sealed record LocalInsightsResult(JsonElement Insights, string MeetingType, string MeetingRole);

/// <summary>
/// Id, display label and prompt text for a dynamic block.
/// </summary>
internal sealed record DynamicBlockSpec(string Id, string Label, string Prompt);
