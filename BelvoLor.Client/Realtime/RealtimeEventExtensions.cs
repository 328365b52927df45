using System;
using System.Globalization;
using System.Text.Json;
using BelvoLor.Client.Api;

namespace BelvoLor.Client.Realtime;

/// <summary>
/// Typed extraction of the payload shapes carried by an envelope. Each extractor returns <c>null</c> for
/// an envelope of the wrong event type or with a missing identifier, so callers can <c>if (e.ToMessage() is { } m)</c>
/// instead of validating field presence by hand.
/// </summary>
public static class RealtimeEventExtensions
{
    private const string ConversationRoomPrefix = "conversation:";

    /// <summary>The conversation a conversation-scoped event targets — the payload field, falling back to the room.</summary>
    public static string? ConversationId(this RealtimeEvent realtimeEvent)
    {
        // The payload field wins over the room; the room name is only a fallback.
        var explicitId = JsonFields.String(realtimeEvent.Data, "conversation_id");
        if (explicitId != null)
        {
            return explicitId;
        }

        // Only an ordinal "conversation:" prefix counts; "conversation:abc" yields "abc", and any
        // other room yields null.
        return realtimeEvent.Room?.StartsWith(ConversationRoomPrefix, StringComparison.Ordinal) == true
            ? realtimeEvent.Room[ConversationRoomPrefix.Length..]
            : null;
    }

    /// <summary>The inbound message an <c>message.new</c> envelope carries.</summary>
    public static Message? ToMessage(this RealtimeEvent realtimeEvent)
    {
        if (realtimeEvent.Event != "message.new")
        {
            return null;
        }

        var data = realtimeEvent.Data;
        // message_id is tried first, then id; with neither the envelope is dropped as null.
        var id = JsonFields.String(data, "message_id") ?? JsonFields.String(data, "id");
        if (id == null)
        {
            return null;
        }

        return new Message
        {
            Id = id,
            ConversationId = ConversationId(realtimeEvent),
            SenderType = JsonFields.String(data, "sender_type"),
            SenderId = JsonFields.String(data, "sender_id"),
            Content = JsonFields.String(data, "content"),
            ContentType = JsonFields.String(data, "content_type"),
            Metadata = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("metadata", out var metadata)
                ? metadata.Clone()
                : null,
            CreatedAt = ParseDate(JsonFields.String(data, "created_at")) ?? DateTimeOffset.UtcNow,
        };
    }

    /// <summary>The typing-preview payload carried by a <c>typing.start/stop/preview</c> envelope.</summary>
    public static TypingEvent? ToTyping(this RealtimeEvent realtimeEvent)
    {
        if (realtimeEvent.Event is not ("typing.start" or "typing.stop" or "typing.preview"))
        {
            return null;
        }

        // Typing events without a conversation are dropped, unlike message and suggestion events,
        // which keep a null conversation.
        var conversationId = ConversationId(realtimeEvent);
        if (conversationId == null)
        {
            return null;
        }

        var data = realtimeEvent.Data;
        return new TypingEvent(
            ConversationId: conversationId,
            SenderType: JsonFields.String(data, "sender_type"),
            SenderId: JsonFields.String(data, "sender_id"),
            IsTyping: realtimeEvent.Event != "typing.stop",
            Preview: JsonFields.String(data, "preview") ?? JsonFields.String(data, "content"));
    }

    /// <summary>The AI-copilot suggestion carried by a <c>copilot.suggestion</c> envelope, if its text is present.</summary>
    public static CopilotSuggestionEvent? ToCopilotSuggestion(this RealtimeEvent realtimeEvent)
    {
        if (realtimeEvent.Event != "copilot.suggestion")
        {
            return null;
        }

        var data = realtimeEvent.Data;
        // The first present field among these names supplies the text; with none the suggestion is
        // dropped.
        var text = JsonShapes.Text(data, "suggestion", "text", "content", "reply", "message");
        if (text == null)
        {
            return null;
        }

        return new CopilotSuggestionEvent(
            ConversationId: ConversationId(realtimeEvent),
            SuggestionId: JsonShapes.Text(data, "suggestion_id", "id"),
            Text: text)
        {
            Sources = KnowledgeSource.ListFrom(data),
        };
    }

    /// <summary>The visitor presence pushed on <c>visitor.presence.update</c>.</summary>
    public static VisitorPresenceEvent? ToVisitorPresence(this RealtimeEvent realtimeEvent)
    {
        if (realtimeEvent.Event != "visitor.presence.update")
        {
            return null;
        }

        var visitorId = JsonFields.String(realtimeEvent.Data, "visitor_id");
        if (visitorId == null)
        {
            return null;
        }

        return new VisitorPresenceEvent(
            VisitorId: visitorId,
            Status: JsonFields.String(realtimeEvent.Data, "status"),
            LastSeenAt: ParseDate(JsonFields.String(realtimeEvent.Data, "last_seen_at")));
    }

    /// <summary>
    /// A timestamp without an offset is read as UTC, not local time; null or malformed input gives
    /// null.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value) =>
        DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var date)
            ? date
            : null;
}
