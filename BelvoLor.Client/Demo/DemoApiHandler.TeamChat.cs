/*
 * Serves the team chat from the in-memory _channels list. Requests reach a channel through
 * MyChannels or Channel, both limited to the caller's tenant and to channels the caller has
 * joined. Changes are written to the stored JsonObjects and then broadcast with Publish, either to
 * the channel's team room or to one user's room. Read state is a timestamp per member from which
 * unread counts are derived, lists are paged by a numeric offset cursor, and stored messages leave
 * only as deep clones.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using BelvoLor.Client.Realtime;

namespace BelvoLor.Client.Demo;

/// <summary>
/// Team-Chat des Demo-Servers: Kanäle, Mitglieder, Nachrichten und Lesestände.
/// </summary>
public sealed partial class DemoApiHandler
{
    private readonly List<DemoChannel> _channels = [];

    /// <summary>A team channel; Messages are kept oldest first.</summary>
    private sealed class DemoChannel
    {
        public required string Id { get; init; }
        public required string TenantId { get; init; }
        /// <summary>
        /// The code distinguishes "direct" and "group"; only a group can have an owner who manages
        /// it.
        /// </summary>
        public required string Kind { get; init; }
        public string? Name { get; set; }
        public required string CreatedBy { get; init; }
        public required DateTimeOffset CreatedAt { get; init; }
        /// <summary>
        /// Stays null until the channel is archived; while it is set, SendTeamMessage refuses new
        /// messages.
        /// </summary>
        public DateTimeOffset? ArchivedAt { get; set; }
        /// <summary>
        /// Keyed by user id; removing an entry is how a member leaves.
        /// </summary>
        public Dictionary<string, DemoChannelMember> Members { get; } = [];
        public List<JsonObject> Messages { get; } = [];
    }

    /// <summary>
    /// Role is "owner" or "member"; a null LastReadAt makes every message by others count as
    /// unread.
    /// </summary>
    private sealed class DemoChannelMember(string role, DateTimeOffset joinedAt)
    {
        public string Role { get; } = role;
        public DateTimeOffset JoinedAt { get; } = joinedAt;
        public DateTimeOffset? LastReadAt { get; set; }
        public bool IsMuted { get; set; }
    }

    private IEnumerable<DemoChannel> MyChannels(Call c) =>
        _channels.Where(ch => ch.TenantId == c.TenantId && ch.Members.ContainsKey(c.UserId));

    private DemoChannel Channel(Call c, string id)
    {
        // A channel of another tenant answers NotFound, exactly like a missing one. Only an
        // existing channel that the caller has not joined answers Forbidden.
        var channel = _channels.FirstOrDefault(ch => ch.Id == id && ch.TenantId == c.TenantId) ?? throw NotFound();
        return channel.Members.ContainsKey(c.UserId)
            ? channel
            : throw Refused(HttpStatusCode.Forbidden, "ERR_NOT_CHANNEL_MEMBER", "You are not a member of this channel.");
    }

    private static DateTimeOffset? LastMessageAt(DemoChannel channel) =>
        channel.Messages.Count > 0 ? Date(channel.Messages[^1], "created_at") : null;

    /// <summary>
    /// A message by someone else counts unless it is removed or was created at or before the
    /// marker. With a null marker, the lifted &lt;= yields false, so all such messages count.
    /// </summary>
    private static int Unread(DemoChannel channel, string userId) => channel.Messages.Count(m =>
        Text(m, "sender_id") != userId && Date(m, "removed_at") is null
        && !(Date(m, "created_at") <= channel.Members[userId].LastReadAt));

    /// <summary>The channel as its member sees it: own role, mute, read marker and unread count.</summary>
    private JsonObject ChannelJson(DemoChannel channel, string userId)
    {
        var me = channel.Members[userId];
        // For a direct channel, the peer is the other member; if that member has left, the peer is
        // null.
        var peer = channel.Kind == "direct" ? channel.Members.Keys.FirstOrDefault(u => u != userId) : null;
        // last_message is cloned because a node that already has a parent cannot be added to a
        // second one.
        return new JsonObject
        {
            ["id"] = channel.Id,
            ["kind"] = channel.Kind,
            ["name"] = channel.Name,
            ["created_by"] = channel.CreatedBy,
            ["created_at"] = channel.CreatedAt,
            ["last_message_at"] = LastMessageAt(channel),
            ["archived_at"] = channel.ArchivedAt,
            ["role"] = me.Role,
            ["is_muted"] = me.IsMuted,
            ["last_read_at"] = me.LastReadAt,
            ["unread_count"] = Unread(channel, userId),
            ["can_manage"] = me.Role == "owner",
            ["last_message"] = channel.Messages.Count > 0 ? channel.Messages[^1].DeepClone() : null,
            ["peer"] = peer is null ? null : UserRef(peer),
            ["members"] = new JsonArray([.. channel.Members.Select(m => new JsonObject
            {
                ["user"] = UserRef(m.Key),
                ["role"] = m.Value.Role,
                ["last_read_at"] = m.Value.LastReadAt,
                ["joined_at"] = m.Value.JoinedAt,
            })]),
        };
    }

    private JsonObject UserRef(string userId) =>
        new() { ["id"] = userId, ["display_name"] = _accounts.First(a => a.Id == userId).DisplayName };

    /// <summary>Channels with the latest activity first; the cursor is the offset of the next page.</summary>
    private JsonObject Channels(Call c)
    {
        // A channel without messages sorts by its creation time.
        var list = MyChannels(c).OrderByDescending(ch => LastMessageAt(ch) ?? ch.CreatedAt).ToList();
        var offset = Cursor(c);
        return Paged(list.Skip(offset).Select(ch => ChannelJson(ch, c.UserId)), c, offset);
    }

    /// <summary>Messages newest first; the cursor pages on to older ones.</summary>
    private JsonObject TeamMessages(Call c, DemoChannel channel)
    {
        var offset = Cursor(c);
        // Enumerable.Reverse yields a reversed sequence, whereas List.Reverse would reverse the
        // stored list in place. Offset 0 is the newest message.
        return Paged(Enumerable.Reverse(channel.Messages).Skip(offset), c, offset);
    }

    /// <summary>
    /// No cursor means offset 0. NumberStyles.None refuses signs, spaces and separators, so "-5" or
    /// " 5" gives a 400, as does a number beyond int.
    /// </summary>
    private static int Cursor(Call c) => c.Arg("cursor") is not { } cursor
        ? 0
        : int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var offset)
            ? offset
            : throw Refused(HttpStatusCode.BadRequest, "ERR_INVALID_CURSOR", "Unknown cursor.");

    private static JsonObject Paged(IEnumerable<JsonNode> rest, Call c, int offset)
    {
        // A missing or unreadable limit means 25; values are clamped to 1–100.
        var limit = Math.Clamp(int.TryParse(c.Arg("limit"), out var l) ? l : 25, 1, 100);
        // One item beyond the limit is read only to learn whether more follow. With limit 25 and
        // 30 items left, 26 are read, 25 are returned, and the next cursor is offset + 25.
        var items = rest.Take(limit + 1).ToList();
        var more = items.Count > limit;
        // Items are cloned so stored messages can be placed in the new array and cannot be changed
        // through the response.
        return new JsonObject
        {
            ["data"] = new JsonArray([.. items.Take(limit).Select(item => item.DeepClone())]),
            ["pagination"] = new JsonObject
            {
                ["hasMore"] = more,
                ["cursor"] = more ? (offset + limit).ToString(CultureInfo.InvariantCulture) : null,
            },
        };
    }

    private JsonObject SendTeamMessage(Call c, DemoChannel channel)
    {
        // The checks run in this order: archive, conversation, files, then content. Each failure
        // throws before anything is stored.
        if (channel.ArchivedAt is not null)
        {
            throw Refused(HttpStatusCode.Conflict, "ERR_CHANNEL_ARCHIVED", "The channel is archived.");
        }

        var conversationId = c.Text("conversation_id");
        if (conversationId is not null && !_conversations.Any(x => x.Id == conversationId && x.TenantId == c.TenantId))
        {
            throw Refused(HttpStatusCode.BadRequest, "ERR_INVALID_CONVERSATION", "Unknown conversation.");
        }

        var attachments = new JsonArray();
        foreach (var fileId in (c.Body?["file_ids"] as JsonArray ?? []).Select(id => id?.GetValue<string>() ?? string.Empty))
        {
            // A file must exist, belong to the tenant and have its Bytes. A null id becomes an
            // empty string and is refused the same way.
            var file = _files.GetValueOrDefault(fileId) is { Bytes: not null } f && f.TenantId == c.TenantId
                ? f
                : throw Refused(HttpStatusCode.BadRequest, "ERR_INVALID_ATTACHMENT", "Unknown or unfinished file.");
            attachments.Add(new JsonObject { ["id"] = file.Id, ["filename"] = file.FileName, ["mime_type"] = file.MimeType, ["size"] = file.Size });
        }

        var content = c.Text("content") ?? string.Empty;
        // Whitespace-only text is accepted when a file or a conversation comes with it.
        if (string.IsNullOrWhiteSpace(content) && conversationId is null && attachments.Count == 0)
        {
            throw Invalid("A team message needs text, files or a conversation.", "content");
        }

        var message = PostTeamMessage(channel, c.UserId, content, conversationId, attachments);
        return new JsonObject { ["message"] = message.DeepClone() };
    }

    /// <summary>
    /// Stores the message, moves the sender's read marker past it, and tells the room and every
    /// other member, with mention set for those it names.
    /// </summary>
    private JsonObject PostTeamMessage(DemoChannel channel, string senderId, string content, string? conversationId = null,
        JsonArray? attachments = null)
    {
        // Mentions uses case-insensitive substring tests, so "@Ann" also matches a member called
        // Anna. The result is stored in the message and flags each member's notification.
        var mentions = Mentions(channel, content);
        var message = new JsonObject
        {
            ["id"] = NewId(),
            ["channel_id"] = channel.Id,
            ["sender"] = UserRef(senderId),
            ["sender_id"] = senderId,
            ["content"] = content,
            ["content_type"] = "text",
            ["conversation_id"] = conversationId,
            ["mentions"] = new JsonArray([.. mentions]),
            ["attachments"] = attachments ?? [],
            ["created_at"] = Now,
        };
        channel.Messages.Add(message);
        // The sender's marker moves to the new message, so everything before it counts as read for
        // them.
        channel.Members[senderId].LastReadAt = Now;
        Publish(channel.TenantId, "team.message.new", message.DeepClone(), $"team:{channel.Id}");
        foreach (var member in channel.Members.Keys.Where(u => u != senderId))
        {
            // The notification title is the sender's display name, and its body is the message
            // text.
            Notify(channel.TenantId, member, NotificationKinds.TeamMessageEvent, UserRef(senderId)["display_name"]!.GetValue<string>(), content,
                channelId: channel.Id, mention: mentions.Contains(member));
        }

        return message;
    }

    /// <summary>Members named as "@First Last" or "@First" in the text.</summary>
    private List<string> Mentions(DemoChannel channel, string content) =>
        [.. channel.Members.Keys.Where(u => _accounts.First(a => a.Id == u) is var account
            && (content.Contains("@" + account.DisplayName, StringComparison.OrdinalIgnoreCase)
                || content.Contains("@" + account.FirstName, StringComparison.OrdinalIgnoreCase)))];

    /// <summary>Only the sender edits or removes a message, and a removed one stays removed.</summary>
    private (DemoChannel Channel, JsonObject Message) OwnTeamMessage(Call c, string messageId)
    {
        // Only channels the caller belongs to are searched, so a message in another channel
        // answers NotFound rather than Forbidden.
        var (channel, message) = MyChannels(c).SelectMany(ch => ch.Messages.Select(m => (ch, m)))
            .FirstOrDefault(pair => Id(pair.m) == messageId);
        if (message is null)
        {
            throw NotFound();
        }

        // Someone else's message and a removed one both give Forbidden, so a removal cannot be
        // undone by editing.
        return Text(message, "sender_id") != c.UserId || Date(message, "removed_at") is not null
            ? throw Refused(HttpStatusCode.Forbidden, "ERR_MESSAGE_NOT_EDITABLE", "This message cannot be changed.")
            : (channel, message);
    }

    private JsonObject EditTeamMessage(Call c, string messageId)
    {
        var (channel, message) = OwnTeamMessage(c, messageId);
        var content = c.Required("content");
        message["content"] = content;
        // Mentions are recomputed for the new text, but no notifications are sent again.
        message["mentions"] = new JsonArray([.. Mentions(channel, content)]);
        message["edited_at"] = Now;
        Publish(channel.TenantId, "team.message.updated", message.DeepClone(), $"team:{channel.Id}");
        return new JsonObject { ["message"] = message.DeepClone() };
    }

    private JsonObject? DeleteTeamMessage(Call c, string messageId)
    {
        var (channel, message) = OwnTeamMessage(c, messageId);
        // The message stays in the list with empty content and attachments, so positions and
        // offset cursors do not shift; Unread skips it because of removed_at.
        message["content"] = string.Empty;
        message["attachments"] = new JsonArray();
        message["removed_at"] = Now;
        Publish(channel.TenantId, "team.message.updated", message.DeepClone(), $"team:{channel.Id}");
        return null;
    }

    private JsonObject? MarkChannelRead(Call c, DemoChannel channel)
    {
        var messageId = c.Required("message_id");
        var message = channel.Messages.FirstOrDefault(m => Id(m) == messageId) ?? throw NotFound();
        // The marker takes the message's creation time and may move backwards, which makes newer
        // messages unread again.
        channel.Members[c.UserId].LastReadAt = Date(message, "created_at");
        Publish(c.TenantId, "team.read",
            new JsonObject { ["channel_id"] = channel.Id, ["user_id"] = c.UserId, ["message_id"] = messageId },
            $"team:{channel.Id}");
        return null;
    }

    private JsonObject MuteChannel(Call c, DemoChannel channel)
    {
        channel.Members[c.UserId].IsMuted = Flag(c.Body, "is_muted");
        Publish(c.TenantId, "team.channel.updated",
            new JsonObject { ["channel_id"] = channel.Id, ["is_muted"] = channel.Members[c.UserId].IsMuted },
            UserRoom(c.TenantId, c.UserId));
        return new JsonObject { ["channel"] = ChannelJson(channel, c.UserId) };
    }

    /// <summary>The one direct channel of two members, opened on first use.</summary>
    private JsonObject OpenDirect(Call c)
    {
        var userId = c.Required("user_id");
        // Naming oneself, or an id with no membership in this tenant, is refused with 400.
        if (userId == c.UserId || Membership(userId, c.TenantId) is null)
        {
            throw Refused(HttpStatusCode.BadRequest, "ERR_USER_NOT_IN_TENANT", "Choose another member of this tenant.");
        }

        // An existing direct channel between the two is reused. Otherwise one is created with the
        // caller as a plain member, so neither side can manage it.
        var channel = MyChannels(c).FirstOrDefault(ch => ch.Kind == "direct" && ch.Members.ContainsKey(userId))
            ?? NewChannel(c, "direct", null, [userId], "member");
        return new JsonObject { ["channel"] = ChannelJson(channel, c.UserId) };
    }

    private JsonObject CreateChannel(Call c)
    {
        // member_ids is optional; without it, the channel starts with the caller alone.
        var members = (c.Body?["member_ids"] as JsonArray ?? []).Select(id => id?.GetValue<string>() ?? string.Empty).ToList();
        return new JsonObject { ["channel"] = ChannelJson(NewChannel(c, "group", c.Required("name").Trim(), members, "owner"), c.UserId) };
    }

    private DemoChannel NewChannel(Call c, string kind, string? name, List<string> members, string creatorRole)
    {
        // Ids are checked before anything is created, so a bad id leaves no half-built channel.
        CheckMembers(c, members);
        var channel = new DemoChannel { Id = NewId(), TenantId = c.TenantId, Kind = kind, Name = name, CreatedBy = c.UserId, CreatedAt = Now };
        // The creator is entered before Join, so Join neither demotes them nor sends them a
        // team.channel.added event.
        channel.Members[c.UserId] = new DemoChannelMember(creatorRole, Now);
        _channels.Add(channel);
        Join(channel, members);
        return channel;
    }

    private void CheckMembers(Call c, IEnumerable<string> userIds)
    {
        if (userIds.Any(u => Membership(u, c.TenantId) is null))
        {
            throw Refused(HttpStatusCode.BadRequest, "ERR_USER_NOT_IN_TENANT", "Someone named is not a member of this tenant.");
        }
    }

    private void Join(DemoChannel channel, IEnumerable<string> userIds)
    {
        // The filter runs lazily for each element, after earlier iterations have added members, so
        // an id repeated in the list is added and announced once.
        foreach (var userId in userIds.Where(u => !channel.Members.ContainsKey(u)))
        {
            channel.Members[userId] = new DemoChannelMember("member", Now);
            // Each new member is told in their own user room.
            Publish(channel.TenantId, "team.channel.added", new JsonObject { ["channel_id"] = channel.Id },
                UserRoom(channel.TenantId, userId));
        }
    }

    private JsonObject UpdateChannel(Call c, DemoChannel channel)
    {
        RequireChannelOwner(c, channel);
        // A missing name keeps the old one.
        channel.Name = c.Text("name")?.Trim() ?? channel.Name;
        if ((c.Body?["is_archived"] as JsonValue)?.TryGetValue(out bool archived) == true)
        {
            // Archiving again keeps the first timestamp, false unarchives, and a non-boolean
            // is_archived is ignored.
            channel.ArchivedAt = archived ? channel.ArchivedAt ?? Now : null;
        }

        return new JsonObject { ["channel"] = ChannelJson(channel, c.UserId) };
    }

    private JsonObject AddChannelMembers(Call c, DemoChannel channel)
    {
        RequireChannelOwner(c, channel);
        var userIds = (c.Body?["user_ids"] as JsonArray ?? []).Select(id => id?.GetValue<string>() ?? string.Empty).ToList();
        // All ids are checked before anyone joins.
        CheckMembers(c, userIds);
        Join(channel, userIds);
        return new JsonObject { ["channel"] = ChannelJson(channel, c.UserId) };
    }

    /// <summary>The owner removes anyone; a member may only leave.</summary>
    private JsonObject? RemoveChannelMember(Call c, DemoChannel channel, string userId)
    {
        if (userId != c.UserId)
        {
            // Leaving needs no owner check, but removing someone else does. A user who is not a
            // member answers NotFound.
            RequireChannelOwner(c, channel);
        }

        return channel.Members.Remove(userId) ? null : throw NotFound();
    }

    private static void RequireChannelOwner(Call c, DemoChannel channel)
    {
        // A direct channel always fails this check, since it has no owner.
        if (channel.Kind != "group" || channel.Members[c.UserId].Role != "owner")
        {
            throw Refused(HttpStatusCode.Forbidden, "ERR_FORBIDDEN", "Only the channel owner can do this.");
        }
    }

    /// <summary>A team file with a fresh download link.</summary>
    private JsonObject TeamFileJson(DemoFile file) => new()
    {
        ["id"] = file.Id,
        ["filename"] = file.FileName,
        ["mime_type"] = file.MimeType,
        ["size"] = file.Size,
        ["url"] = DownloadUrl(file),
        ["expires_at"] = Now + TransferLifetime,
    };
}
