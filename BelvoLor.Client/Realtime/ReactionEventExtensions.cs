/*
 * Turns a message.reaction or message.read realtime envelope into a typed event, returning null
 * when the event name differs or a required field is absent, so callers can try each extractor in
 * turn.
 */
using System.Text.Json;
using BelvoLor.Client.Api;

namespace BelvoLor.Client.Realtime;

/// <summary>Typed extraction of the envelope's message.reaction and message.read payloads.</summary>
public static class ReactionEventExtensions
{
    /// <summary>
    /// Needs both message_id and emoji, and the other fields may come back null.
    /// </summary>
    public static ReactionEvent? ToReaction(this RealtimeEvent realtimeEvent)
    {
        if (realtimeEvent.Event != "message.reaction")
        {
            return null;
        }

        var data = realtimeEvent.Data;
        var action = JsonShapes.Text(data, "action");
        var messageId = JsonShapes.Text(data, "message_id");
        var emoji = JsonShapes.Text(data, "emoji");

        if (messageId == null || emoji == null)
        {
            return null;
        }

        // Any action other than "add" or "remove" becomes null rather than passing an unknown
        // value through.
        return new ReactionEvent(
            MessageId: messageId,
            Emoji: emoji,
            EmojiChar: JsonShapes.Text(data, "emoji_char"),
            ReactorType: JsonShapes.Text(data, "reactor_type"),
            ReactorId: JsonShapes.Text(data, "reactor_id"),
            Action: action is "add" or "remove" ? action : null);
    }

    public static ReadEvent? ToRead(this RealtimeEvent realtimeEvent)
    {
        if (realtimeEvent.Event != "message.read")
        {
            return null;
        }

        var ids = TeamChatShapes.Strings(realtimeEvent.Data, "message_ids");
        // A read event that names no messages yields null, not an empty ReadEvent.
        if (ids.Count == 0)
        {
            return null;
        }

        return new ReadEvent(ids, JsonShapes.Date(realtimeEvent.Data, "read_at"));
    }
}
