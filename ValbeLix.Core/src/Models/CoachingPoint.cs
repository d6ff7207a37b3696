/*
 * Reads the meeting analysis JSON into plain model objects, with one static Parse per type that
 * builds the object from J helper reads on a JsonElement. The parsers nest: IssueTree hands its
 * nodes to IssueTreeNode.Parse, which calls itself for children, while Framework, HypothesisTrack
 * and Ledger build their list entries inline. An entry missing a required string comes back as
 * null, and J.Items drops it and reports how many were dropped. Absent optional fields stay null
 * or take the defaults set on the properties, so a missing or wrong-typed field does not stop a
 * parse.
 */
using System.Text.Json;
using ValbeLix.Core.Diagnostics;

namespace ValbeLix.Core.Models;

// The persisted meeting_analysis.json — the review of a captured meeting: coaching
// points and the chapter-page visuals (framework, ledger, issue tree, hypothesis).
// Every field is read tolerantly; fields not read here are ignored.

/// <summary>One coaching point of the meeting analysis.</summary>
public sealed class CoachingPoint
{
    /// <summary>
    /// Zero when the file has no "n" or its value is not a whole number that fits an int, since
    /// J.Int rejects both; WithNumber is how a renumbered copy is made.
    /// </summary>
    public int N { get; set; }
    public string Kind { get; set; } = "judgment";       // or "framework" | "ledger" | "issue_tree" | "hypothesis" | "reflect"
    /// <summary>
    /// Parse always sets this from Kind and the verdict word, so this default only shows on points
    /// built in code.
    /// </summary>
    public ChapterVerdict Verdict { get; set; } = ChapterVerdict.CouldImprove;
    public string Label { get; set; }
    public string JudgmentId { get; set; }
    /// <summary>
    /// Empty rather than null when "also" is absent, so callers can enumerate it directly;
    /// FalseClaims stays null in the same case.
    /// </summary>
    public List<string> Also { get; set; } = new();
    public string Headline { get; set; }
    public string Body { get; set; }
    public string TryText { get; set; }
    public string Quote { get; set; }
    public double? At { get; set; }
    public List<string> FalseClaims { get; set; }
    public int? RepeatOf { get; set; }
    public string Model { get; set; }

    /// <summary>
    /// Kind=="reflect" only: the open question the point asks.
    /// </summary>
    public string Reflect { get; set; }

    /// <summary>True for the visual kinds: framework, ledger, issue_tree and hypothesis.</summary>
    public bool IsVisualFirst => Kind is "framework" or "ledger" or "issue_tree" or "hypothesis";
    public bool IsWentWell => Verdict == ChapterVerdict.WentWell;
    public bool IsReflect => Kind == "reflect";

    /// <summary>A copy of this point carrying the number <paramref name="n"/>.</summary>
    internal CoachingPoint WithNumber(int n)
    {
        // MemberwiseClone is shallow, so the copy shares the Also and FalseClaims lists with the
        // original, and adding to one point's list shows in both.
        var copy = (CoachingPoint)MemberwiseClone();
        copy.N = n;
        return copy;
    }

    internal static CoachingPoint Parse(JsonElement e)
    {
        // Any verdict word other than "went_well", including a missing one, becomes CouldImprove;
        // for example "poor" maps to CouldImprove.
        var verdict = J.Str(e, "verdict");
        var kind = J.Str(e, "kind") ?? "judgment";
        // A reflect point carries no verdict word; its verdict is always Reflect.
        return new CoachingPoint
        {
            N = J.Int(e, "n") ?? 0,
            Kind = kind,
            Verdict = kind == "reflect"
                ? ChapterVerdict.Reflect
                : verdict == "went_well" ? ChapterVerdict.WentWell : ChapterVerdict.CouldImprove,
            Reflect = J.Str(e, "reflect"),
            Label = J.Str(e, "label"),
            JudgmentId = J.Str(e, "judgment"),
            Also = J.StrList(e, "also") ?? new(),
            Headline = J.Str(e, "headline"),
            Body = J.Str(e, "body"),
            TryText = J.Str(e, "try"),
            Quote = J.Str(e, "quote"),
            At = J.Num(e, "at"),
            FalseClaims = J.StrList(e, "false_claims"),
            RepeatOf = J.Int(e, "repeat_of"),
            Model = J.Str(e, "model"),
        };
    }
}

public sealed class Framework
{
    /// <summary>
    /// Parse falls back to the same "star" when "scheme" is absent, so parsed and newly built
    /// instances agree.
    /// </summary>
    public string Scheme { get; set; } = "star";
    public string Name { get; set; }
    public string Question { get; set; }
    /// <summary>
    /// A part with no "key" string is dropped, and Items reports it; Status becomes "unknown" when
    /// absent, and Order is null for a fractional or out-of-range number.
    /// </summary>
    public List<FrameworkPart> Parts { get; set; } = new();
    public double? AnswerSeconds { get; set; }
    public string Note { get; set; }

    // Optional case fields — absent in older analyses.
    public string CaseType { get; set; }
    public string Industry { get; set; }
    public string Format { get; set; }
    public string Setting { get; set; }
    /// <summary>
    /// Null when "span" is absent or not an array, and an empty list when nothing qualifies; [1,
    /// 2.5, "x", 3] gives [1, 3], and -2147483648 is dropped because its absolute value exceeds
    /// int.MaxValue.
    /// </summary>
    public List<int> Span { get; set; }
    public string OrderIssue { get; set; }

    public double? CaseStart { get; set; }
    public double? CaseEnd { get; set; }
    public double? QuoteAt { get; set; }

    // Span keeps only whole numbers within int range.
    internal static Framework Parse(JsonElement e) => new()
    {
        Scheme = J.Str(e, "scheme") ?? "star",
        Name = J.Str(e, "name"),
        Parts = J.Items(e, "parts", x => J.Str(x, "key") is { } key
            ? new FrameworkPart
            {
                Key = key, Status = J.Str(x, "status") ?? "unknown", Name = J.Str(x, "name"),
                Seconds = J.Num(x, "seconds"), Share = J.Num(x, "share"),
                Snippet = J.Str(x, "snippet"), At = J.Num(x, "at"),
                Order = J.Int(x, "order"), Elapsed = J.Num(x, "elapsed"),
            }
            : null) ?? new(),
        Question = J.Str(e, "question"),
        AnswerSeconds = J.Num(e, "answer_seconds"),
        Note = J.Str(e, "note"),
        CaseType = J.Str(e, "case_type"),
        Industry = J.Str(e, "industry"),
        Format = J.Str(e, "format"),
        Setting = J.Str(e, "setting"),
        Span = J.Arr(e, "span") is { } span
            ? span.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number && x.GetDouble() == Math.Floor(x.GetDouble()) && Math.Abs(x.GetDouble()) <= int.MaxValue).Select(x => (int)x.GetDouble()).ToList()
            : null,
        OrderIssue = J.Str(e, "order_issue"),
        CaseStart = J.Num(e, "case_start"),
        CaseEnd = J.Num(e, "case_end"),
        QuoteAt = J.Num(e, "quote_at"),
    };
}

/// <summary>
/// Root is "" rather than null when absent, and Nodes is an empty list; Answer is null both when
/// "answer" is missing and when it has no "text" string.
/// </summary>
public sealed class IssueTree
{
    // ROOT is the one question the tree is for; nodes nest through Children.
    // The answer is kept only when it carries text.
    public string Root { get; set; } = "";
    /// <summary>
    /// Top-level nodes parse through IssueTreeNode.Parse, which recurses into children, so the tree
    /// is as deep as the JSON.
    /// </summary>
    public List<IssueTreeNode> Nodes { get; set; } = new();
    public IssueTreeAnswer Answer { get; set; }
    public string Note { get; set; }
    public string Quote { get; set; }
    public double? At { get; set; }

    internal static IssueTree Parse(JsonElement e)
    {
        return new IssueTree
        {
            Root = J.Str(e, "root") ?? "",
            Nodes = J.Items(e, "nodes", IssueTreeNode.Parse) ?? new(),
            Answer = J.Obj(e, "answer") is { } a && J.Str(a, "text") is { } text
                ? new IssueTreeAnswer { Text = text, Branch = J.Str(a, "branch"), Opened = J.Bool(a, "opened"), At = J.Num(a, "at") }
                : null,
            Note = J.Str(e, "note"),
            Quote = J.Str(e, "quote"),
            At = J.Num(e, "at"),
        };
    }
}

public sealed class IssueTreeNode
{
    public string Label { get; set; } = "";
    /// <summary>
    /// Parse sets "unknown" when status is absent, so the empty default only shows on nodes built
    /// in code.
    /// </summary>
    public string Status { get; set; } = "";
    public string Note { get; set; }
    public double? Seconds { get; set; }
    public double? At { get; set; }
    public bool? InStructure { get; set; }
    /// <summary>
    /// Null, not empty, when "children" is absent, so walking the tree must handle null; a child
    /// without a label is dropped and reported under the name "children".
    /// </summary>
    public List<IssueTreeNode> Children { get; set; }

    // A node without a label is dropped.
    internal static IssueTreeNode Parse(JsonElement e) => J.Str(e, "label") is not { } label
        ? null
        : new IssueTreeNode
        {
            Label = label,
            Status = J.Str(e, "status") ?? "unknown",
            Note = J.Str(e, "note"),
            Seconds = J.Num(e, "seconds"),
            At = J.Num(e, "at"),
            InStructure = J.Bool(e, "in_structure"),
            Children = J.Items(e, "children", Parse),
        };
}

public sealed class IssueTreeAnswer
{
    public string Text { get; set; } = "";
    public string Branch { get; set; }
    public bool? Opened { get; set; }
    public double? At { get; set; }
}

/// <summary>
/// A step needs a "key" string, and a box needs all of "tone", "title" and "text"; anything less
/// drops the entry, which Items counts and reports.
/// </summary>
public sealed class HypothesisTrack
{
    public List<HypothesisStep> Steps { get; set; } = new();
    public List<HypothesisBox> Boxes { get; set; } = new();
    public string Note { get; set; }
    public string Quote { get; set; }
    public double? At { get; set; }

    internal static HypothesisTrack Parse(JsonElement e) => new()
    {
        Steps = J.Items(e, "steps", x => J.Str(x, "key") is { } key
            ? new HypothesisStep { Key = key, Status = J.Str(x, "status") ?? "unknown", Name = J.Str(x, "name"), Note = J.Str(x, "note"), At = J.Num(x, "at") }
            : null) ?? new(),
        Boxes = J.Items(e, "boxes", x => J.Str(x, "tone") is { } tone && J.Str(x, "title") is { } title && J.Str(x, "text") is { } text
            ? new HypothesisBox { Tone = tone, Title = title, Text = text }
            : null) ?? new(),
        Note = J.Str(e, "note"),
        Quote = J.Str(e, "quote"),
        At = J.Num(e, "at"),
    };
}

public sealed class HypothesisStep
{
    public string Key { get; set; } = "";
    public string Status { get; set; } = "";
    public string Name { get; set; }
    public string Note { get; set; }
    public double? At { get; set; }
}

public sealed class HypothesisBox
{
    public string Tone { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
}

public sealed class FrameworkPart
{
    public string Key { get; set; } = "";
    public string Status { get; set; } = "";
    public string Name { get; set; }
    public double? Seconds { get; set; }
    public double? Share { get; set; }
    public string Snippet { get; set; }
    public double? At { get; set; }
    public int? Order { get; set; }
    public double? Elapsed { get; set; }
}

// The question ledger — every direct ask in the order raised, each with the status
// the model assigned, plus the asks that were missed.
public sealed class Ledger
{
    /// <summary>
    /// An entry is kept only when it has both a "label" and a "status" string.
    /// </summary>
    public List<LedgerAsk> Raised { get; set; } = new();
    /// <summary>
    /// Each "missed" element is read as an object that contributes its "label"; a bare string or an
    /// object without a label is dropped and reported.
    /// </summary>
    public List<string> Missed { get; set; } = new();
    /// <summary>
    /// Null when "from_notes" is absent or is not a JSON boolean.
    /// </summary>
    public bool? FromNotes { get; set; }

    internal static Ledger Parse(JsonElement e) => new()
    {
        FromNotes = J.Bool(e, "from_notes"),
        Raised = J.Items(e, "raised", x => J.Str(x, "label") is { } label && J.Str(x, "status") is { } status
            ? new LedgerAsk { Label = label, Status = status, At = J.Num(x, "at"), Turn = J.Str(x, "turn") }
            : null) ?? new(),
        Missed = J.Items(e, "missed", x => J.Str(x, "label")) ?? new(),
    };
}

public sealed class LedgerAsk
{
    public string Label { get; set; } = "";
    public string Status { get; set; } = "";
    public double? At { get; set; }
    public string Turn { get; set; }
}

// A suggested practice scenario; one without a title is dropped.
public sealed class PracticeScenario
{
    public string Title { get; set; } = "";
    public string Description { get; set; }
    public string CharacterRole { get; set; }
    public string CharacterTrait { get; set; }
    public string OpeningLine { get; set; }
    public string Brief { get; set; }
    public List<string> Criteria { get; set; }
    /// <summary>
    /// Null when "chapter" is not a whole int; Criteria likewise stays null when "criteria" is
    /// absent.
    /// </summary>
    public int? Chapter { get; set; }

    internal static PracticeScenario Parse(JsonElement e) => J.Str(e, "title") is not { } title
        ? null
        : new PracticeScenario
        {
            Title = title, Description = J.Str(e, "description"), CharacterRole = J.Str(e, "character_role"),
            CharacterTrait = J.Str(e, "character_trait"), OpeningLine = J.Str(e, "opening_line"), Brief = J.Str(e, "brief"),
            Criteria = J.StrList(e, "criteria"), Chapter = J.Int(e, "chapter"),
        };
}
