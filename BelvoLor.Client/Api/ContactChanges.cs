using System.Text.Json.Nodes;

namespace BelvoLor.Client.Api;

/// <summary>
/// Fields to change on a contact (PATCH /me/contacts/{id}). Anything left null is left as it
/// is. A non-null value overwrites; pass an empty string to clear a clearable field.
/// </summary>
public sealed record ContactChanges(
    string? Email = null,
    string? Name = null,
    string? Phone = null,
    string? Company = null,
    string? Type = null,
    string? Notes = null,
    IReadOnlyList<string>? Tags = null)
{
    internal JsonObject ToJson()
    {
        // With every field null the result is an empty object.
        JsonObject json = [];
        // Trimming first means a whitespace-only email becomes "" and is still sent, since
        // keepEmpty is set.
        Add(json, "email", Email?.Trim(), keepEmpty: true);
        Add(json, "name", Name, keepEmpty: true);
        Add(json, "phone", Phone, keepEmpty: true);
        Add(json, "company", Company, keepEmpty: true);
        // Type has no keepEmpty, so "" is dropped and type cannot be cleared through this record.
        Add(json, "type", Type);
        Add(json, "notes", Notes, keepEmpty: true);
        // An empty list is sent as [], which replaces the tags, while null leaves them out of the
        // body.
        if (Tags is not null)
        {
            json["tags"] = new JsonArray([.. Tags]);
        }
        return json;
    }

    /// <summary>
    /// Adds one field: null is skipped, "" is sent only when keepEmpty is set, and anything
    /// else overwrites.
    /// </summary>
    internal static void Add(JsonObject json, string name, string? value, bool keepEmpty = false)
    {
        // Clearable fields clear by being empty; other fields only travel when set.
        if (value is null || (!keepEmpty && value.Length == 0))
        {
            return;
        }
        json[name] = value;
    }
}
