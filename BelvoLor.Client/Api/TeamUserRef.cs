using System.Text.Json;

namespace BelvoLor.Client.Api;

/// <summary>A team user reference: the id plus optional display data.</summary>
public sealed record TeamUserRef(string Id, string? DisplayName, string? AvatarUrl)
{
    /// <summary>
    /// Returns null when the item has no id; display name and avatar stay optional.
    /// </summary>
    internal static TeamUserRef? From(JsonElement? item)
    {
        var id = JsonShapes.Text(item, "id");
        return id is null ? null : new TeamUserRef(id, JsonShapes.Text(item, "display_name"), JsonShapes.Text(item, "avatar_url"));
    }
}
