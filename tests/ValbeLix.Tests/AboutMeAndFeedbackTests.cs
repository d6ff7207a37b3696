/*
 * Tests the goal store, the résumé text extractor and the feedback-360 store against a FakeHost
 * that answers each request from a handler and keeps it with its body. Each test drives a store,
 * then reads host.Requests by index or by filter. In the goal test the handler echoes back the
 * title and status it was sent, so the store's copy of the goal follows each call. In the feedback
 * test the handler routes by path among participant rows, the invite function and cycle rows. The
 * extractor test writes real Word, PDF, RTF and blank text files into a fresh temporary folder and
 * reads them back.
 */
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PageSize = UglyToad.PdfPig.Content.PageSize;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using ValbeLix.Core.Extraction;
using ValbeLix.Core.Stores;
using Xunit;

namespace ValbeLix.Tests;

/// <summary>About Me (goals and résumé) and Feedback 360.</summary>
public class AboutMeAndFeedbackTests
{
    [Fact]
    public async Task GoalsAreCreatedEditedAndCompleted()
    {
        // The id is fixed before the handler, so every answer names the same goal and the edit's
        // row filter can be checked against it.
        var goalId = Guid.NewGuid();
        var host = new FakeHost((req, body) =>
        {
            // A request without a body parses as an empty object, so the handler falls back to the
            // defaults "active" and the first title.
            using var sent = JsonDocument.Parse(string.IsNullOrEmpty(body) ? "{}" : body);
            var status = sent.RootElement.TryGetProperty("status", out var s) ? s.GetString() : "active";
            var title = sent.RootElement.TryGetProperty("title", out var t) ? t.GetString() : "Lead the launch";
            // Because of the echo, the complete call's body {"status":"completed"} comes back as a
            // row with status completed, which store.Goals is checked for below.
            return FakeHost.Json($$"""[{"id":"{{goalId}}","title":"{{title}}","status":"{{status}}","timeframe_days":90}]""");
        });
        var store = new AboutMeStore(TestBackend.SignedIn(host));

        var goal = await store.CreateGoalAsync("career", "Lead the launch", "Ship v2", 90);
        await store.UpdateGoalAsync(goal.Id, title: "Lead the v2 launch");
        await store.CompleteGoalAsync(goal.Id);

        // Requests are kept in the order they were sent, so indexes 0, 1 and 2 are the create,
        // edit and complete calls.
        var (create, edit, complete) = (host.Requests[0], host.Requests[1], host.Requests[2]);
        Assert.Equal(HttpMethod.Post, create.Request.Method);
        Assert.Contains($"\"user_id\":\"{TestBackend.UserId}\"", create.Body);
        Assert.Equal(HttpMethod.Patch, edit.Request.Method);
        // The edit picks its row with an eq filter on the id in the query string, not in the body.
        Assert.Equal($"?id=eq.{goalId}", edit.Request.RequestUri!.Query);
        // Only the field that was passed is sent; the omitted arguments do not appear as nulls.
        Assert.Equal("""{"title":"Lead the v2 launch"}""", edit.Body);
        Assert.Equal("""{"status":"completed"}""", complete.Body);
        // Three answers leave one goal in the store, updated in place, not three entries.
        Assert.Equal("completed", Assert.Single(store.Goals).Status);

        // Nothing to change sends nothing.
        await store.UpdateGoalAsync(goal.Id);
        Assert.Equal(3, host.Requests.Count);
    }

    [Fact]
    public void ResumeTextComesOutOfWordAndPdfFilesAndOtherFormatsAreRefused()
    {
        var folder = Directory.CreateTempSubdirectory("resume-").FullName;
        var docx = Path.Combine(folder, "resume.docx");
        using (var doc = WordprocessingDocument.Create(docx, WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(new Run(new Text("Jane Doe"))), new Paragraph(new Run(new Text("Product Manager")))));
        }
        // The upper-case ".PDF" extension is still read as a PDF.
        var pdf = Path.Combine(folder, "resume.PDF");
        var builder = new PdfDocumentBuilder();
        // Writes one A4 page with the name in Helvetica 12 at (40, 700).
        builder.AddPage(PageSize.A4).AddText("Jane Doe", 12, new PdfPoint(40, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        File.WriteAllBytes(pdf, builder.Build());
        var rtf = Path.Combine(folder, "resume.rtf");
        File.WriteAllText(rtf, @"{\rtf1 Jane}");
        var blank = Path.Combine(folder, "blank.txt");
        File.WriteAllText(blank, "  \n ");

        // The two Word paragraphs come out joined by a single "\n".
        Assert.Equal("Jane Doe\nProduct Manager", ResumeTextExtractor.Extract(docx));
        Assert.Contains("Jane Doe", ResumeTextExtractor.Extract(pdf));
        // RTF is refused as a format, while the blank .txt is accepted as a format but refused for
        // holding only whitespace.
        Assert.Throws<NotSupportedException>(() => ResumeTextExtractor.Extract(rtf));
        Assert.Throws<InvalidDataException>(() => ResumeTextExtractor.Extract(blank));
    }

    [Fact]
    public async Task AFeedbackCycleIsCreatedAParticipantInvitedAndTheCycleStarted()
    {
        var cycleId = Guid.NewGuid();
        var participantId = Guid.NewGuid();
        // The test waits on this with a 10 s limit rather than reading host.Requests, so the
        // invite does not have to be sent before AddParticipantAsync returns.
        var invited = new TaskCompletionSource<string>();
        var host = new FakeHost((req, body) =>
        {
            switch (req.RequestUri!.AbsolutePath)
            {
                case "/rest/v1/feedback_360_participants":
                    return FakeHost.Json($$"""[{"id":"{{participantId}}","email":"pat@example.com","full_name":"Pat","role":"peer","status":"not_sent"}]""");
                case "/functions/v1/email-send-feedback360":
                    invited.TrySetResult(body);
                    return FakeHost.Json("{}");
                default:
                    // Only the status update is a PATCH, so it alone comes back as "collecting"
                    // and every other cycle answer is "draft".
                    var status = req.Method == HttpMethod.Patch ? "collecting" : "draft";
                    return FakeHost.Json($$"""[{"id":"{{cycleId}}","title":"Mid-year","status":"{{status}}"}]""");
            }
        });
        var store = new Feedback360Store(TestBackend.SignedIn(host));

        var cycle = await store.CreateCycleAsync("Mid-year");
        // The email has spaces around it; the body check below shows they are trimmed before
        // sending.
        var participant = await store.AddParticipantAsync(cycle.Id, " pat@example.com ", "Pat", "peer");
        await store.UpdateStatusAsync(cycle.Id, "collecting");

        // Requests[1] is the participant insert, sent after the cycle create at index 0.
        Assert.Contains("\"email\":\"pat@example.com\"", host.Requests[1].Body);
        // No visibility was passed, and the insert carries the bucket "anonymous".
        Assert.Contains("\"visibility_bucket\":\"anonymous\"", host.Requests[1].Body);
        using var invite = JsonDocument.Parse(await invited.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("invite", invite.RootElement.GetProperty("action").GetString());
        Assert.Equal(participant.Id.ToString(), invite.RootElement.GetProperty("participant_id").GetString());
        var started = host.Requests.Single(r => r.Request.Method == HttpMethod.Patch);
        // Moving the cycle to "collecting" also sends a date_started field.
        Assert.Contains("\"date_started\":", started.Body);
        var shown = Assert.Single(store.Cycles);
        Assert.Equal("collecting", shown.Status);
        // The answer embeds no participants, so the ones already shown are kept.
        Assert.Equal(participantId, Assert.Single(shown.Participants!).Id);
    }
}
