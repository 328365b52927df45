/*
 * Maps message.translated and message.translation_failed events to TranslationEvent. It returns
 * null for any other event name, or when message_id or target is missing.
 */
using System.Text.Json;
using BelvoLor.Client.Api;

namespace BelvoLor.Client.Realtime;

public static class TranslationEventExtensions
{
    public static TranslationEvent? ToTranslation(this RealtimeEvent realtimeEvent)
    {
        var failed = realtimeEvent.Event == "message.translation_failed";
        if (!failed && realtimeEvent.Event != "message.translated")
        {
            return null;
        }

        var data = realtimeEvent.Data;
        var messageId = JsonShapes.Text(data, "message_id");
        var target = JsonShapes.Text(data, "target");
        if (messageId is null || target is null)
        {
            return null;
        }
        var content = failed ? null : JsonFields.String(data, "content");
        // A success needs non-empty content, so empty or absent content yields null. A failure
        // always carries null content.
        return failed || content is { Length: > 0 }
            ? new TranslationEvent(messageId, target, content, failed)
            : null;
    }
}
