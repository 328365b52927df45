using System.Globalization;
using System.Text.Json;

namespace BelvoLor.Client.Api;

/// <summary>
/// Tolerant readers for the untyped JSON the server returns: a missing member, a member of the
/// wrong kind and a non-object element all read as null (or as nothing, for lists).
/// </summary>
internal static class JsonShapes
{
    /// <summary>
    /// The first of the names that holds a non-blank string; a blank string counts as missing, so
    /// the next name is tried.
    /// </summary>
    public static string? Text(JsonElement? element, params string[] names)
    {
        foreach (var name in names)
        {
            if (Member(element, name) is { ValueKind: JsonValueKind.String } value
                && value.GetString() is { } text && !string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
        }

        return null;
    }

    public static int? Int(JsonElement? element, string name) =>
        Member(element, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var number)
            ? number
            : null;

    public static bool? Bool(JsonElement? element, string name) =>
        Member(element, name)?.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };

    /// <summary>A timestamp without an offset is read as UTC.</summary>
    public static DateTimeOffset? Date(JsonElement? element, string name) =>
        DateTimeOffset.TryParse(Text(element, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
            out var date)
            ? date
            : null;

    public static JsonElement? Object(JsonElement? element, string name) =>
        Member(element, name) is { ValueKind: JsonValueKind.Object } value ? value : null;

    public static IEnumerable<JsonElement> Items(JsonElement? element, string name) =>
        Member(element, name) is { ValueKind: JsonValueKind.Array } value ? value.EnumerateArray() : Enumerable.Empty<JsonElement>();

    private static JsonElement? Member(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var value) ? value : null;
}
