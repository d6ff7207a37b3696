using ValbeLix.Core.Models;

namespace ValbeLix.Core.Demo;

/// <summary>
/// Sample people and jobs shown while an account has none of its own. Their ids are fixed, so
/// IsDemo can tell them apart; the stores edit them in place and never send them to the backend.
/// </summary>
public static class DemoData
{
    static readonly Guid PersonA = new("00000000-0000-0000-0000-0000000de001");
    static readonly Guid PersonB = new("00000000-0000-0000-0000-0000000de002");
    static readonly Guid JobA = new("00000000-0000-0000-0000-0000000de101");

    public static bool IsDemo(Guid id) => id == PersonA || id == PersonB || id == JobA;

    public static List<Person> People() =>
    [
        new Person
        {
            Id = PersonA, CanonicalId = "alex.morgan@example.com", DisplayName = "Alex Morgan",
            Aliases = ["Alex Morgan", "alex.morgan@example.com"],
            Summary = "Engineering manager; prefers short, data-backed updates.",
        },
        new Person
        {
            Id = PersonB, CanonicalId = "sam.lee@example.com", DisplayName = "Sam Lee",
            Aliases = ["Sam Lee", "sam.lee@example.com"],
            Summary = "Product lead; asks about customer impact first.",
        },
    ];

    public static List<Job> Jobs() =>
    [
        new Job
        {
            Id = JobA, Title = "Senior Product Manager", Company = "Example Corp", Status = "ready",
            BriefMarkdown = "## The role\nOwn the roadmap of a B2B product and work with design and engineering.",
            Version = 1,
        },
    ];
}
