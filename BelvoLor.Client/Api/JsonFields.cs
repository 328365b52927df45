namespace BelvoLor.Client.Api;

using System.Text.Json;

/// <summary>Small, tolerant accessors for reading the untyped JSON members the server returns.</summary>
public static class JsonFields
{
    /// <summary>
    /// Null unless the element is an object holding a string-valued member; numbers aren't
    /// converted.
    /// </summary>
    public static string? String(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } e &&
        e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
