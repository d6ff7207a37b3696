using System.Text.RegularExpressions;

namespace ValbeLix.Core.Rendering;

/// <summary>One styled run of a chat line.</summary>
public sealed record ChatInlineFragment(ChatInlineKind Kind, string Text, string? Url = null,
    bool Bold = false, bool Italic = false);

/// <summary>
/// Splits one line of a chat answer into fragments: <c>**bold**</c> / <c>__bold__</c>,
/// <c>*italic*</c>, <c>`code`</c> and <c>[label](url)</c> references. Bold and italic spans may
/// hold code and references, which then carry the span's emphasis. Unmatched markers stay as text.
/// </summary>
public static class ChatMarkdownInlineParser
{
    // Tried left to right at each position: a reference or code span wins over emphasis markers
    // inside it, and "**" is tried before "*".
    private static readonly Regex Inline = new(
        @"\[(?<label>[^\]]+)\]\((?<url>[^)\s]+)\)|`(?<code>[^`]+)`|\*\*(?<bold>.+?)\*\*|__(?<bold>.+?)__|\*(?<italic>[^*]+)\*",
        RegexOptions.Compiled);

    public static IEnumerable<ChatInlineFragment> Parse(string line)
    {
        var fragments = new List<ChatInlineFragment>();
        Append(fragments, line, bold: false, italic: false);
        return fragments;
    }

    private static void Append(List<ChatInlineFragment> fragments, string text, bool bold, bool italic)
    {
        int at = 0;
        foreach (Match m in Inline.Matches(text))
        {
            if (m.Index > at) AddText(fragments, text[at..m.Index], bold, italic);
            if (m.Groups["label"].Success)
                fragments.Add(new ChatInlineFragment(ChatInlineKind.Reference, m.Groups["label"].Value,
                    m.Groups["url"].Value, bold, italic));
            else if (m.Groups["code"].Success)
                fragments.Add(new ChatInlineFragment(ChatInlineKind.Code, m.Groups["code"].Value, null, bold, italic));
            else if (m.Groups["bold"].Success)
                Append(fragments, m.Groups["bold"].Value, true, italic);
            else
                Append(fragments, m.Groups["italic"].Value, bold, true);
            at = m.Index + m.Length;
        }
        if (at < text.Length) AddText(fragments, text[at..], bold, italic);
    }

    private static void AddText(List<ChatInlineFragment> fragments, string text, bool bold, bool italic) =>
        fragments.Add(new ChatInlineFragment(ChatInlineKind.Text, text, null, bold, italic));
}
