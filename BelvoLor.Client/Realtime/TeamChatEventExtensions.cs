/*
 * Turns realtime events whose name starts with "team." into TeamChatEvent values. It returns null
 * when the payload is not a JSON object or no channel id can be found. A message is parsed only
 * for new or updated message events, and its channel id is used when the payload has none.
 */
using System.Text.Json;
using BelvoLor.Client.Api;

namespace BelvoLor.Client.Realtime;

public static class TeamChatEventExtensions
{
    public static bool IsTeamChatEvent(this RealtimeEvent realtimeEvent)
    {
        return realtimeEvent.Event.StartsWith("team.", StringComparison.Ordinal);
    }

    public static TeamChatEvent? ToTeamChatEvent(this RealtimeEvent realtimeEvent)
    {
        if (!IsTeamChatEvent(realtimeEvent) || realtimeEvent.Data.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var data = realtimeEvent.Data;
        // Parsing is tried only when an id and a sender object are both present, so
        // TeamMessage.From gets at least those fields.
        var message = realtimeEvent.Event is "team.message.new" or "team.message.updated" &&
                      JsonShapes.Text(data, "id") is not null && JsonShapes.Object(data, "sender") is not null
            ? TeamMessage.From(data)
            : null;
        var channelId = JsonShapes.Text(data, "channel_id") ?? message?.ChannelId;
        if (channelId is null)
        {
            return null;
        }
        var userId = JsonShapes.Text(data, "user_id");
        var isMuted = JsonShapes.Bool(data, "is_muted");
        // Unknown team.* names still produce an event, flagged as invalid. For example, a
        // team.read event without a user_id gives shapeIsValid false.
        var shapeIsValid = realtimeEvent.Event switch
        {
            "team.message.new" or "team.message.updated" => message is not null,
            "team.read" => userId is not null,
            "team.channel.updated" => isMuted is not null,
            "team.channel.added" => true,
            _ => false
        };
        return new TeamChatEvent(
            realtimeEvent.Event,
            channelId,
            message?.Id ?? JsonShapes.Text(data, "message_id"),
            userId,
            isMuted,
            message,
            shapeIsValid);
    }
}
