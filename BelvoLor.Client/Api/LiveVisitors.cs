namespace BelvoLor.Client.Api;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The Live visitors snapshot. <c>mode = mixed</c> carries
/// <c>entries</c> and no count on the wire; the anonymous shape carries a
/// whole <c>count</c> and one <c>sessions[]</c> row per anonymous visitor.
/// Both shapes resolve to the same normalised <see cref="LiveVisitorEntry"/>,
/// so the rendering below the client is written once.
/// </summary>
public sealed record LiveVisitors(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("count")] int? Count,
    [property: JsonPropertyName("entries")] IReadOnlyList<LiveVisitorEntry> Entries)
{
    /// <summary>
    /// The mixed <c>mode</c> value; every other shape is anonymous-only.
    /// </summary>
    public const string Mixed = "mixed";

    /// <summary>Reads the whole envelope, normalising both row shapes.</summary>
    internal static LiveVisitors From(JsonElement root)
    {
        // Both arrays are read whatever mode says. Array yields nothing for an absent or non-array
        // field, so each shape adds no rows under the other's key.
        var mixed = Array(root, "entries")
            .Select(LiveVisitorEntry.FromMixed);
        var anonymous = Array(root, "sessions")
            .Select(LiveVisitorEntry.FromAnonymous);
        // Mixed rows come before anonymous ones, and OfType drops any null a row reader returns.
        // ToList runs the lazy chain once.
        var entries = mixed.Concat(anonymous).OfType<LiveVisitorEntry>().ToList();

        return new LiveVisitors(
            JsonShapes.Text(root, "mode"),
            JsonShapes.Int(root, "count"),
            entries);
    }

    /// <summary>The named array, or nothing when the field is absent.</summary>
    internal static IEnumerable<JsonElement> Array(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } root
            && root.TryGetProperty(name, out var items)
            && items.ValueKind == JsonValueKind.Array
            ? items.EnumerateArray()
            : Enumerable.Empty<JsonElement>();
}
