/*
 * Checks that OnboardingService.CompleteAsync sends a single PATCH to the signed-in user's profile
 * row and returns Markdown built from the answers.
 */
using System.Net;
using System.Text.Json;
using ValbeLix.Core.Services;
using Xunit;

namespace ValbeLix.Tests;

public class OnboardingServiceTests
{
    [Fact]
    public async Task SavesTheAnsweredQuestionsToTheProfileAndReturnsTheirMarkdown()
    {
        var host = new FakeHost((_, _) => new HttpResponseMessage(HttpStatusCode.NoContent));
        var service = new OnboardingService(TestBackend.SignedIn(host));

        // Answers are trimmed, blank answers are dropped and unknown keys are ignored. The
        // Markdown puts Role before Goals even though goals comes first here, each under a
        // level-two heading.
        var markdown = await service.CompleteAsync(new Dictionary<string, string>
        {
            ["goals"] = "  Run shorter meetings. ",
            ["role"] = "Engineering manager",
            ["challenges"] = "   ",
            ["unknown"] = "ignored",
        });

        var (request, body) = Assert.Single(host.Requests);
        Assert.Equal(HttpMethod.Patch, request.Method);
        Assert.Equal($"{TestBackend.Url}/rest/v1/profiles?id=eq.{TestBackend.UserId}", request.RequestUri!.ToString());
        var answers = JsonSerializer.Deserialize<Dictionary<string, string>>(
            JsonDocument.Parse(body).RootElement.GetProperty("onboarding_answers").GetString()!);
        Assert.Equal(new Dictionary<string, string> { ["role"] = "Engineering manager", ["goals"] = "Run shorter meetings." }, answers);
        Assert.Equal("## Role\n\nEngineering manager\n\n## Goals\n\nRun shorter meetings.", markdown);
    }
}
