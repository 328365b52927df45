/*
 * Builds a TeamFile from one JSON item sent by the team-chat service. It accepts the item only
 * when it has an id and an absolute HTTPS url.
 */
namespace BelvoLor.Client.Api;

using System;
using System.Text.Json;

/// <summary>File metadata with an HTTPS link, as returned by the team-chat service.</summary>
public sealed record TeamFile(
    string Id,
    string? FileName,
    string? MimeType,
    long? Size,
    Uri Url,
    DateTimeOffset? ExpiresAt)
{
    internal static TeamFile? From(JsonElement? item)
    {
        var id = JsonShapes.Text(item, "id");
        if (id is null ||
            !Uri.TryCreate(JsonShapes.Text(item, "url"), UriKind.Absolute, out var url) ||
            url.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        return new(
            id,
            JsonShapes.Text(item, "filename"),
            JsonShapes.Text(item, "mime_type"),
            TeamChatShapes.Long(item, "size"),
            url,
            JsonShapes.Date(item, "expires_at"));
    }
}
