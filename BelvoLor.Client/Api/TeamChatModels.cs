/*
 * Turns team chat API JSON into immutable records for channels, their members and attachments.
 * Each record has an internal From factory that reads snake_case properties through JsonShapes
 * helpers and returns null when its identifying value is absent. TeamChannel.From builds its
 * member list through TeamChannelMember.From and its last message through TeamMessage.From.
 */
using System.Text.Json;

namespace BelvoLor.Client.Api;

public sealed record TeamChannelMember(
    TeamUserRef User,
    string Role,
    DateTimeOffset? LastReadAt,
    DateTimeOffset? JoinedAt)
{
    /// <summary>
    /// Yields null when TeamUserRef.From gives no user, so callers must be ready to skip the entry.
    /// </summary>
    internal static TeamChannelMember From(JsonElement item) =>
        TeamUserRef.From(JsonShapes.Object(item, "user")) is not { } user
            ? null!
            : new TeamChannelMember(user, JsonShapes.Text(item, "role"), JsonShapes.Date(item, "last_read_at"), JsonShapes.Date(item, "joined_at"));
}

public sealed record TeamChannel(
    string Id,
    string Kind,
    string Name,
    string CreatedBy,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? LastMessageAt,
    DateTimeOffset? ArchivedAt,
    string Role,
    bool IsMuted,
    DateTimeOffset? LastReadAt,
    int UnreadCount,
    bool CanManage,
    TeamMessage LastMessage,
    TeamUserRef Peer,
    IReadOnlyList<TeamChannelMember> Members)
{
    public bool IsDirect => Kind == "direct";
    public bool IsGroup => Kind == "group";
    public bool IsArchived => ArchivedAt is not null;
    internal static TeamChannel From(JsonElement? item)
    {
        // The null-forgiving operator only silences the compiler; a missing id makes the check
        // below return null for the whole channel.
        string id = JsonShapes.Text(item, "id")!;
        if (id is null)
        {
            return null!;
        }

        // Stays null, not empty, when the JSON carries no members array, so an absent list differs
        // from an empty one.
        IReadOnlyList<TeamChannelMember> members = null;
        if (item is { } current && current.TryGetProperty("members", out JsonElement memberItems) && memberItems.ValueKind == JsonValueKind.Array)
        {
            // OfType drops the null entries produced for members without a user.
            members = [.. memberItems.EnumerateArray().Select(TeamChannelMember.From).OfType<TeamChannelMember>()];
        }

        // Missing booleans become false and unread_count is clamped to at least 0, so -3 becomes
        // 0.
        return new TeamChannel(
            id,
            JsonShapes.Text(item, "kind"),
            JsonShapes.Text(item, "name"),
            JsonShapes.Text(item, "created_by"),
            JsonShapes.Date(item, "created_at"),
            JsonShapes.Date(item, "last_message_at"),
            JsonShapes.Date(item, "archived_at"),
            JsonShapes.Text(item, "role"),
            JsonShapes.Bool(item, "is_muted") ?? false,
            JsonShapes.Date(item, "last_read_at"),
            Math.Max(0, JsonShapes.Int(item, "unread_count") ?? 0),
            JsonShapes.Bool(item, "can_manage") ?? false,
            JsonShapes.Object(item, "last_message") is { } last ? TeamMessage.From(last) : null,
            TeamUserRef.From(JsonShapes.Object(item, "peer")),
            members);
    }
}

public sealed record TeamAttachment(string Id, string FileName, string MimeType, long? Size)
{
    /// <summary>
    /// An attachment without an id yields null.
    /// </summary>
    internal static TeamAttachment From(JsonElement item) =>
        JsonShapes.Text(item, "id") is not { } id
            ? null!
            : new TeamAttachment(id, JsonShapes.Text(item, "filename"), JsonShapes.Text(item, "mime_type"), TeamChatShapes.Long(item, "size"));
}
