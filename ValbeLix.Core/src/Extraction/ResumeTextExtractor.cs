using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;

namespace ValbeLix.Core.Extraction;

// Resume file → plain text. Pure extraction only — what to do with the text
// is up to the caller.
//
// Supported formats: PDF, Word or plain/markdown text. A format with no
// reader here fails loudly rather than coming back empty.
public static class ResumeTextExtractor
{
    public static string Extract(string filePath)
    {
        // Extension matching ignores case, so ".PDF" is accepted.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        var text = ext switch
        {
            ".pdf" => ExtractPdf(filePath),
            ".docx" => ExtractDocx(filePath),
            ".txt" or ".md" => File.ReadAllText(filePath),
            _ => throw new NotSupportedException($"Unsupported resume format '{ext}' — expected .pdf, .docx, .txt or .md"),
        };

        // A blank result is a failure, not a successful parse of an empty
        // document.
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidDataException("No extractable text");

        // Only the ends are trimmed; inner line breaks between pages or paragraphs stay.
        return text.Trim();
    }

    private static string ExtractPdf(string filePath)
    {
        var sb = new StringBuilder();
        using var pdf = PdfDocument.Open(filePath);
        foreach (var page in pdf.GetPages())
        {
            // Pages are joined with one newline, none before the first page.
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(page.Text);
        }
        return sb.ToString();
    }

    private static string ExtractDocx(string filePath)
    {
        using var doc = WordprocessingDocument.Open(filePath, false);
        var body = doc.MainDocumentPart?.Document?.Body;
        // A document without a body returns "", which Extract then rejects as no extractable text.
        if (body is null) return "";
        // Tables and other nested content still count, since Descendants finds every paragraph at
        // any depth.
        return string.Join("\n", body.Descendants<Paragraph>().Select(p => p.InnerText));
    }
}
