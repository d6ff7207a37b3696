using System.Net.Http;
using ValbeLix.Core.Backend;
using ValbeLix.Core.Diagnostics;

namespace ValbeLix.Core.Stores;

/// <summary>
/// Outcome of a roleplay-scenarios-generate invoke — surfaces why a generation couldn't
/// be produced instead of every failure rendering the same vague "couldn't generate" card.
/// </summary>
public sealed record ScenarioGenerationResult(bool Ok, string? Error)
{
    /// <summary>
    /// A null error marks a failure the caller caused by cancelling, which has nothing to show.
    /// Every other failure carries a MessageFor text.
    /// </summary>
    public static ScenarioGenerationResult Failed(string? error) => new(false, error);

    /// <summary>A user-facing reason for a generation throw.</summary>
    public static string MessageFor(Exception ex) => ex switch
    {
        SupabaseHttpException http => http.ErrorCode switch
        {
            "model_unavailable" => "The coach is busy right now. Try again in a minute.",
            "Meeting not found" or "Job not found" => "This item couldn't be found. It may have been deleted.",
            "Unauthorized" => "Your session expired. Sign in again to generate scenarios.",
            _ => TryAgain,
        },
        TimeoutException => "Generating scenarios took too long. Try again in a moment.",
        HttpRequestException => "Couldn't reach the server. Check your connection and try again.",
        OperationCanceledException => "Generating scenarios took too long. Try again in a moment.",
        _ => TryAgain,
    };

    // The fallback message for any unexpected failure.
    private const string TryAgain = "Couldn't generate practice scenarios. Try again in a moment.";

    /// <summary>
    /// A single shared instance. Record equality compares Ok and Error, so new(true, null) also
    /// equals it.
    /// </summary>
    public static readonly ScenarioGenerationResult Succeeded = new(true, null);
}
