using System.Text.Json;

namespace BelvoLor.Client.Api;

internal static class TeamChatShapes
{
    public const string NullId = "00000000-0000-0000-0000-000000000000";
    /// <summary>
    /// Null and the NullId sentinel both come back as null, so callers test for one case; any other
    /// string, including an empty one, passes through unchanged.
    /// </summary>
    public static string? Id(string? value) => value is not null && value != NullId ? value : null;
    public static IEnumerable<JsonElement> Array(JsonElement? element, string name)
    {
        // A missing property, a non-object element or a property that is not an array yields an
        // empty sequence instead of throwing.
        if (element is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out var array) && array.ValueKind == JsonValueKind.Array)
        {
            return array.EnumerateArray();
        }

        return [];
    }

    /// <summary>
    /// Only non-empty string items are kept, so ["a", 1, "", null] yields just ["a"].
    /// </summary>
    public static IReadOnlyList<string> Strings(JsonElement? element, string name) =>
        Array(element, name)
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString()!)
            .Where(value => value.Length > 0)
            .ToList();

    public static long? Long(JsonElement? element, string name)
    {
        // A fraction, a negative number or a value beyond long's range returns null, as does a
        // missing or non-numeric property.
        if (element is not { ValueKind: JsonValueKind.Object } value || !value.TryGetProperty(name, out var raw) || raw.ValueKind != JsonValueKind.Number || !raw.TryGetInt64(out var number) || number < 0)
        {
            return null;
        }

        return number;
    }

    public static TeamPage<T> Page<T>(JsonElement body, Func<JsonElement, T> read) where T : class
    {
        var pagination = JsonShapes.Object(body, "pagination");
        // OfType drops any null that read returns, so read can skip an item by returning null.
        var data = Array(body, "data").Select(item => read(item)).OfType<T>().ToList();
        var more = JsonShapes.Bool(pagination, "hasMore") == true;
        var cursor = JsonShapes.Text(pagination, "cursor");
        // More pages are reported only when a cursor is present, so hasMore true without a cursor
        // still ends paging.
        return new TeamPage<T>(data, cursor, more && cursor is not null);
    }
}
