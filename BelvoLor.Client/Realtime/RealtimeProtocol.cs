using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using BelvoLor.Client.Api;

namespace BelvoLor.Client.Realtime;

public sealed class RealtimeProtocolException : Exception
{
    public RealtimeProtocolException(string message) : base(message)
    {
    }
}

/// <summary>Internal parsing/serialization helpers.</summary>
internal static partial class RealtimeProtocol
{
    public const int MaxOutgoingFrameBytes = 4096;
    public const int MaxIncomingMessageBytes = 1_048_576;

    private static readonly HashSet<string> ClientEvents = new()
    {
        "join",
        "leave",
        "typing.start",
        "agent.heartbeat",
        "agent.idle",
        "agent.active",
    };

    public static IReadOnlyList<RealtimeEvent> ParseFrame(string frame)
    {
        var events = new List<RealtimeEvent>();

        // A frame may hold several newline-separated JSON messages; each is parsed on its own so
        // one bad line does not drop the rest.
        foreach (var segment in frame.Split('\n'))
        {
            var trimmed = segment.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            try
            {
                using var document = JsonDocument.Parse(trimmed);
                var root = document.RootElement;

                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty("event", out var eventNode) ||
                    eventNode.ValueKind != JsonValueKind.String)
                {
                    // Non-objects and messages without a string event name are skipped silently.
                    continue;
                }

                // Clone is required because the document is disposed at the end of this iteration
                // and the element would otherwise be invalid.
                var data = root.TryGetProperty("data", out var dataNode)
                    ? dataNode.Clone()
                    : default;

                string? room = root.TryGetProperty("room", out var roomNode) && roomNode.ValueKind == JsonValueKind.String
                    ? roomNode.GetString()
                    : null;

                events.Add(new RealtimeEvent(eventNode.GetString()!, data, room));
            }
            catch (JsonException)
            {
                // Malformed JSON lines are dropped rather than failing the whole frame.
                continue;
            }
        }

        return events;
    }

    // Hand-built frames (not a DTO) because `data` is polymorphic — join/leave
    // send a bare string while other events may carry an object — and the
    // property order is fixed ("event", then "data", then "room").
    public static string AuthFrame(string accessToken) =>
        Write(writer =>
        {
            writer.WriteString("type", "auth");
            writer.WriteString("token", accessToken);
        });

    public static string ClientFrame(string eventName, object? data = null, string? room = null)
    {
        // Only the listed client events may be sent; anything else throws before serialization.
        if (!ClientEvents.Contains(eventName))
        {
            throw new ArgumentException($"'{eventName}' is not an allowed client event.", nameof(eventName));
        }

        if (room is not null && !IsValidRoom(room))
        {
            throw new ArgumentException($"Invalid room '{room}'.", nameof(room));
        }

        // For join and leave the room travels as the string data, so it is validated with the same
        // pattern as the room field.
        if (eventName is "join" or "leave")
        {
            if (data is not string roomName || !IsValidRoom(roomName))
            {
                throw new ArgumentException("join/leave need a valid room name as data.", nameof(data));
            }
        }

        var result = Write(writer =>
        {
            writer.WriteString("event", eventName);
            if (data is not null)
            {
                if (data is string stringValue)
                {
                    writer.WriteString("data", stringValue);
                }
                else
                {
                    writer.WritePropertyName("data");
                    // Serializing with the runtime type writes every property of the concrete
                    // object, not just those of the declared type.
                    JsonSerializer.Serialize(writer, data, data.GetType());
                }
            }

            if (room is not null)
            {
                writer.WriteString("room", room);
            }
        });

        // The limit is measured in UTF-8 bytes after serialization, so multibyte text reaches it
        // with fewer characters.
        if (Encoding.UTF8.GetByteCount(result) > MaxOutgoingFrameBytes)
        {
            throw new ArgumentException($"Frame exceeds {MaxOutgoingFrameBytes} bytes.", nameof(data));
        }

        return result;
    }

    public static bool IsValidRoom(string room) => RoomPattern().IsMatch(room);

    public static RealtimeSignal Classify(RealtimeEvent realtimeEvent)
    {
        // A missing code falls to OtherError for error events.
        var code = JsonFields.String(realtimeEvent.Data, "code");
        return realtimeEvent.Event switch
        {
            "session_revoked" => RealtimeSignal.SessionRevoked,
            "maintenance_mode" => RealtimeSignal.Maintenance,
            "error" => code switch
            {
                "ERR_AUTH_SESSION_REVOKED" or "session_revoked" => RealtimeSignal.SessionRevoked,
                "ERR_MAINTENANCE_MODE" or "maintenance_mode" => RealtimeSignal.Maintenance,
                "ERR_UNAUTHORIZED" => RealtimeSignal.Unauthorized,
                _ => RealtimeSignal.OtherError,
            },
            _ => RealtimeSignal.None,
        };
    }

    private static string Write(Action<Utf8JsonWriter> body)
    {
        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes it, before the stream is read, or the output
        // can be truncated.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            body(writer);
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Each identifier segment allows 1 to 100 letters, digits, underscores or hyphens; anchors
    /// stop partial matches.
    /// </summary>
    [GeneratedRegex("^(tenant:[A-Za-z0-9_\\-]{1,100}:user:[A-Za-z0-9_\\-]{1,100}|conversation:[A-Za-z0-9_\\-]{1,100}|team:[A-Za-z0-9_\\-]{1,100})$")]
    private static partial Regex RoomPattern();
}
