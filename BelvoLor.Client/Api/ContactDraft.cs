using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace BelvoLor.Client.Api;

/// <summary>
/// Fields for creating a contact (POST /me/contacts). Anything left null is omitted from the
/// request, letting the server apply its defaults. Only Email is required.
/// </summary>
public sealed record ContactDraft(
    string Email,
    string? Name = null,
    string? Phone = null,
    string? Company = null,
    string? Type = null,
    string? Notes = null,
    IReadOnlyList<string>? Tags = null,
    string? VisitorId = null)
{
    internal JsonObject ToJson()
    {
        // Email is required and always sent, trimmed; the other fields go through Add without
        // keepEmpty, so an empty string is dropped just like null.
        JsonObject json = new() { ["email"] = Email.Trim() };
        ContactChanges.Add(json, "name", Name);
        ContactChanges.Add(json, "phone", Phone);
        ContactChanges.Add(json, "company", Company);
        ContactChanges.Add(json, "type", Type);
        ContactChanges.Add(json, "notes", Notes);
        // An empty tag list is omitted here, so the server default applies, whereas ContactChanges
        // sends an empty list.
        if (Tags is { Count: > 0 })
        {
            json["tags"] = new JsonArray([.. Tags]);
        }
        ContactChanges.Add(json, "visitor_id", VisitorId);
        return json;
    }
}
