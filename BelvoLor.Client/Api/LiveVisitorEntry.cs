/*
 * Turns Live panel JSON into immutable records: a visitor entry, an optional nested visitor
 * identity, and that visitor's metadata as key/text pairs. FromMixed reads full entries and passes
 * the nested "visitor" object to Visitor.From, which reads metadata through ReadMetadata.
 * FromAnonymous builds a bare entry from id, widget and start time. Each factory returns null when
 * the input is not an object or has no text id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

#pragma warning disable IDE0005, CA1308, MA0047, S1144, S1192

namespace BelvoLor.Client.Api;

/// <summary>One visitor in the operator Live panel (online now, or visited in the range).</summary>
public sealed record LiveVisitorEntry(
    string SessionId,
    bool HasConsent,
    string? WidgetId,
    DateTimeOffset? StartedAt,
    string? PresenceStatus,
    Visitor? Visitor,
    int? TotalSessions,
    int? PageCount,
    bool? IsReturning,
    string? ActiveConversationId)
{
    /// <summary>Reads an entry object; counts and conversation fall back to the nested visitor. Non-objects yield null.</summary>
    internal static LiveVisitorEntry? FromMixed(JsonElement item)
    {
        // The id is required. An object whose "session_id" is not read as a string yields null, so
        // every built entry has a non-null SessionId.
        if (item.ValueKind != JsonValueKind.Object || JsonShapes.Text(item, "session_id") is not string sessionId)
        {
            return null;
        }

        // The nested visitor is read once and reused for Visitor.From and the four fallbacks
        // below. The entry's own value wins: page_count 3 on the entry and 5 on the visitor gives
        // 3. The visitor's value is used only when the entry's read gives null.
        JsonElement? visitor = JsonShapes.Object(item, "visitor");
        // A missing "has_consent" counts as no consent.
        return new(
            sessionId,
            JsonShapes.Bool(item, "has_consent") ?? false,
            JsonShapes.Text(item, "widget_id"),
            JsonShapes.Date(item, "started_at"),
            JsonShapes.Text(item, "presence_status"),
            Visitor.From(visitor),
            JsonShapes.Int(item, "total_sessions") ?? JsonShapes.Int(visitor, "total_sessions"),
            JsonShapes.Int(item, "page_count") ?? JsonShapes.Int(visitor, "page_count"),
            JsonShapes.Bool(item, "is_returning") ?? JsonShapes.Bool(visitor, "is_returning"),
            JsonShapes.Text(item, "active_conversation_id") ?? JsonShapes.Text(visitor, "active_conversation_id"));
    }

    /// <summary>Anonymous sessions carry only their id, widget and start time.</summary>
    internal static LiveVisitorEntry? FromAnonymous(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object || JsonShapes.Text(item, "id") is not string id)
        {
            return null;
        }

        // The anonymous shape uses "id" as the session id. Consent is false and every other field
        // is null.
        return new(id, false, JsonShapes.Text(item, "widget_id"), JsonShapes.Date(item, "started_at"), null, null, null, null, null, null);
    }
}

/// <summary>A cross-session visitor identity with name, email, profile metadata and first/last seen times.</summary>
public sealed record Visitor(
    string Id,
    string? Name,
    string? Email,
    IReadOnlyList<VisitorField> Metadata,
    DateTimeOffset? FirstSeenAt,
    DateTimeOffset? LastSeenAt)
{
    internal static Visitor? From(JsonElement? item)
    {
        // A null, non-object, or id-less visitor element gives no Visitor at all.
        if (item is not { ValueKind: JsonValueKind.Object } visitor || JsonShapes.Text(visitor, "id") is not string id)
        {
            return null;
        }

        return new(
            id,
            JsonShapes.Text(visitor, "name"),
            JsonShapes.Text(visitor, "email"),
            ReadMetadata(JsonShapes.Object(visitor, "metadata")),
            JsonShapes.Date(visitor, "first_seen_at"),
            JsonShapes.Date(visitor, "last_seen_at"));
    }

    private static IReadOnlyList<VisitorField> ReadMetadata(JsonElement? metadata)
    {
        if (metadata is not { ValueKind: JsonValueKind.Object } metadataObject)
        {
            // Returns an empty list rather than null, so Metadata is never null.
            return new List<VisitorField>();
        }

        // Each value becomes text. Strings are kept as they are, and numbers keep their raw JSON
        // form, so 1.50 stays "1.50". JSON null becomes an empty string, and arrays or objects
        // become raw JSON. Properties with empty names are dropped, and duplicate names are kept
        // in document order.
        return metadataObject.EnumerateObject().Select(p => new VisitorField(p.Name, p.Value.ValueKind switch
        {
            JsonValueKind.String => p.Value.GetString() ?? string.Empty,
            JsonValueKind.Number => p.Value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => string.Empty,
            _ => p.Value.GetRawText(),
        })).Where(f => f.Key.Length > 0).ToList();
    }
}

/// <summary>One profile metadata attribute — a free-form key with its value as text.</summary>
public sealed record VisitorField(string Key, string Value);
