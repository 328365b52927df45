/*
 * Builds a TeamMessage from one JSON item. It puts in an empty string when content is missing and
 * keeps only the attachments that parse.
 */
namespace BelvoLor.Client.Api;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>Chat message posted in a team channel or conversation.</summary>
public sealed partial record TeamMessage(
    string Id,
    string ChannelId,
    TeamUserRef? Sender,
    string SenderId,
    string Content,
    string? ContentType,
    string? ConversationId,
    IReadOnlyList<string> Mentions,
    IReadOnlyList<TeamAttachment> Attachments,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? EditedAt,
    DateTimeOffset? RemovedAt)
{
    /// <summary>
    /// Uses the Id on the sender reference when present, and falls back to the flat sender_id field
    /// when there is no sender or its Id is null.
    /// </summary>
    public string? AuthorId => Sender?.Id ?? SenderId;

    internal static TeamMessage? From(JsonElement? item)
    {
        var id = JsonShapes.Text(item, "id");
        // An item without an id produces no message at all.
        if (id is null) return null;
        var sender = TeamUserRef.From(JsonShapes.Object(item, "sender"));
        // When content is missing it becomes an empty string. OfType drops any null results from
        // TeamAttachment.From, so Attachments holds only entries that parsed.
        return new(
            id,
            JsonShapes.Text(item, "channel_id"),
            sender,
            JsonShapes.Text(item, "sender_id"),
            JsonFields.String(item, "content") ?? string.Empty,
            JsonShapes.Text(item, "content_type"),
            TeamChatShapes.Id(JsonShapes.Text(item, "conversation_id")),
            TeamChatShapes.Strings(item, "mentions"),
            TeamChatShapes.Array(item, "attachments").Select(TeamAttachment.From).OfType<TeamAttachment>().ToList(),
            JsonShapes.Date(item, "created_at"),
            JsonShapes.Date(item, "edited_at"),
            JsonShapes.Date(item, "removed_at"));
    }
}
