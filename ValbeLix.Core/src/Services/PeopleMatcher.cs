using System.Text.RegularExpressions;
using ValbeLix.Core.Models;

namespace ValbeLix.Core.Services;

/// <summary>Finds email addresses in attendee strings and matches them to known people.</summary>
public static class PeopleMatcher
{
    static readonly Regex Email = new(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);

    /// <summary>The email address in <paramref name="text"/> ("Name &lt;a@b.c&gt;" or "a@b.c"), trimmed and lower-case, or null.</summary>
    public static string? ExtractEmail(string text)
    {
        var match = Email.Match(text ?? "");
        return match.Success ? match.Value.Trim().ToLowerInvariant() : null;
    }

    /// <summary>The known people among the attendees, in calendar order, each once.</summary>
    public static IEnumerable<Person> Match(List<string> attendeeIdentifiers, IReadOnlyList<Person> people)
    {
        var seen = new HashSet<Guid>();
        foreach (var identifier in attendeeIdentifiers)
        {
            if (ExtractEmail(identifier) is not { } email) continue;
            var person = people.FirstOrDefault(p => string.Equals(p.CanonicalId, email, StringComparison.OrdinalIgnoreCase));
            if (person != null && seen.Add(person.Id)) yield return person;
        }
    }
}
