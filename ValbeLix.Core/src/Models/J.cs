/*
 * Supplies the tolerant readers that every model Parse uses. Each one checks that the element is
 * an object, that the property exists and that the value has the expected JSON kind, and returns
 * null otherwise. The scalar readers (Str, Num, Int, Bool) and the container readers (Obj, Arr)
 * feed the list helpers, which treat bad elements differently. Items drops and reports them,
 * Values and StrList drop them without a report, and NumListWithNulls keeps their place as null.
 */
using System.Text.Json;
using ValbeLix.Core.Diagnostics;

namespace ValbeLix.Core.Models;

/// <summary>Tolerant JSON reads — every file is the project's ad-hoc shape and a
/// missing or wrong-typed field means "not present", never a throw.</summary>
internal static class J
{
    public static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    public static double? Num(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble() : null;
    /// <summary>
    /// A fractional or oversized number, such as 3.5 or 3000000000, fails TryGetInt32 and reads as
    /// null, the same as a missing field.
    /// </summary>
    public static int? Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var i) ? i : null;
    /// <summary>
    /// Only the JSON literals true and false count, so the string "true" reads as null.
    /// </summary>
    public static bool? Bool(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean() : null;
    public static JsonElement? Obj(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;
    public static JsonElement? Arr(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v : null;

    /// <summary>Parse each array element with `parse`; null elements drop out.</summary>
    public static List<T> Items<T>(JsonElement e, string name, Func<JsonElement, T> parse) where T : class
    {
        // Returns null when the array is absent, so callers can tell absent from empty and choose
        // their own default with ??.
        if (Arr(e, name) is not { } arr) return null;
        var result = new List<T>();
        var dropped = 0;
        foreach (var item in arr.EnumerateArray())
        {
            // A parse that returns null counts as dropped, and each call files at most one report
            // carrying the total.
            if (parse(item) is { } v) result.Add(v);
            else dropped++;
        }
        // Elements that did not decode are reported rather than dropped silently.
        if (dropped > 0)
            ErrorReporter.Capture(new System.IO.InvalidDataException(
                $"meeting_analysis: {dropped} element(s) of \"{name}\" did not decode"), "MeetingAnalysis.Parse(array)");
        return result;
    }
    /// <summary>
    /// Elements parse to nullable structs, and the nulls are filtered out without any report, as
    /// with a chapter line that lacks its text.
    /// </summary>
    public static List<T> Values<T>(JsonElement e, string name, Func<JsonElement, T?> parse) where T : struct =>
        Arr(e, name) is { } arr
            ? arr.EnumerateArray().Select(parse).Where(x => x.HasValue).Select(x => x!.Value).ToList() : null;
    /// <summary>
    /// Non-string elements drop without a report, so ["a", 1, "b"] yields ["a", "b"].
    /// </summary>
    public static List<string> StrList(JsonElement e, string name) =>
        Arr(e, name) is { } arr ? arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).ToList() : null;

    /// <summary>Object of string→string; non-string values drop out.</summary>
    public static Dictionary<string, string> StrMap(JsonElement e, string name) =>
        Obj(e, name) is { } o
            ? o.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String)
               .ToDictionary(p => p.Name, p => p.Value.GetString())
            : null;

    /// <summary>Number-or-null array (voice curves may hold nulls for unvoiced frames).</summary>
    public static List<double?> NumListWithNulls(JsonElement e, string name) =>
        Arr(e, name) is { } arr
            ? arr.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? (double?)x.GetDouble() : null).ToList()
            : new();
}
