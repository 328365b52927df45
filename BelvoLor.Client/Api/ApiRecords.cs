using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoLor.Client.Api;

/// <summary>
/// A saved reply template. Lenient about field names: the body may arrive as `content` or
/// `text` and the title as `title` or `name`. Rows with no id or no body are skipped.
/// </summary>
public sealed record CannedResponse(
    string Id,
    string Title,
    string Content,
    string Category,
    string Locale,
    string Shortcut)
{
    internal static CannedResponse? From(JsonElement item)
    {
        var id = JsonShapes.Text(item, "id");
        var content = JsonShapes.Text(item, "content", "text");
        if (id is null || content is null) { return null; }
        var shortcut = JsonShapes.Text(item, "shortcut");
        // Title falls back to the shortcut, then to the body cut at 40 characters plus an
        // ellipsis, so a 100-character body gives a 41-character title.
        var title = JsonShapes.Text(item, "title", "name")
                    ?? shortcut
                    ?? (content.Length <= 40 ? content : content[..40] + "…");
        return new CannedResponse(
            id, title, content,
            JsonShapes.Text(item, "category"),
            JsonShapes.Text(item, "locale"),
            shortcut);
    }
}

/// <summary>
/// One member of the account team. Fields are read from the row itself or from its nested
/// `user` object.
/// </summary>
public sealed record TeamMember(
    string UserId,
    string DisplayName,
    string? Email,
    string? Status,
    string? SeatType,
    string? Presence = null,
    int? OpenConversations = null)
{
    /// <summary>Only an active, full-seat member can be handed a conversation.</summary>
    public bool IsAssignable =>
        string.Equals(Status, "active", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(SeatType, "full", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether this row actually names a person. Rows without a user id fall back to their own id.
    /// </summary>
    public bool HasUserId { get; init; } = true;

    internal static TeamMember? From(JsonElement item)
    {
        var user = JsonShapes.Object(item, "user");
        // A row-level `user_id` wins over the nested `user.id`. Only these set HasUserId; the
        // row's own `id` is just a fallback key.
        var userId = JsonShapes.Text(item, "user_id") ?? JsonShapes.Text(user, "id");
        var id = userId ?? JsonShapes.Text(item, "id");
        if (id is null) { return null; }
        var email = JsonShapes.Text(item, "email") ?? JsonShapes.Text(user, "email");
        // The chain ends at email and then id, so DisplayName is never null.
        var name = FullName(item) ?? FullName(user)
                   ?? JsonShapes.Text(item, "name") ?? JsonShapes.Text(user, "name")
                   ?? email ?? id;
        return new TeamMember(
            id, name, email,
            JsonShapes.Text(item, "status"),
            JsonShapes.Text(item, "seat_type"),
            JsonShapes.Text(item, "presence"),
            JsonShapes.Int(item, "open_conversations")) { HasUserId = userId is not null };
    }

    private static string? FullName(JsonElement? element)
    {
        // A missing part concatenates as empty and Trim drops the lone space; an all-empty name
        // returns null so the caller's fallback chain continues.
        var name = (JsonFields.String(element, "first_name") + " " +
                    JsonFields.String(element, "last_name")).Trim();
        return name.Length > 0 ? name : null;
    }
}

public sealed record Department(string Id, string Name, int? MemberCount)
{
    internal static Department? From(JsonElement item)
    {
        // A department without both id and name is skipped.
        if (JsonShapes.Text(item, "id") is not { } id ||
            JsonShapes.Text(item, "name") is not { } name)
        {
            return null;
        }
        // TryGetProperty throws on a non-object element, hence the kind check. Without a `members`
        // array the count stays null rather than zero, so "unknown" differs from "empty".
        int? size = item.ValueKind == JsonValueKind.Object &&
                    item.TryGetProperty("members", out var members) &&
                    members.ValueKind == JsonValueKind.Array
            ? members.GetArrayLength()
            : null;
        return new Department(id, name, size);
    }
}

/// <summary>Request body for <c>POST /api/v1/files</c> — presign one upload.</summary>
internal sealed record FileUploadRequest(
    [property: JsonPropertyName("filename")] string Filename,
    [property: JsonPropertyName("mime_type")] string MimeType,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("conversation_id")] string ConversationId);

/// <summary>Request body for <c>POST /api/v1/files/{file_id}/confirm</c>.</summary>
internal sealed record FileConfirmRequest(
    [property: JsonPropertyName("file_id")] string FileId,
    [property: JsonPropertyName("conversation_id")] string ConversationId);
