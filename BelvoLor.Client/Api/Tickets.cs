namespace BelvoLor.Client.Api;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// One ticket as the server stores it. The same row backs the admin desk and
/// the widget's own ticket tab, so the record carries the fields both show.
/// </summary>
public sealed record Ticket(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("priority")] string Priority,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("requester_name")] string RequesterName,
    [property: JsonPropertyName("created_at")] DateTimeOffset? CreatedAt,
    [property: JsonPropertyName("updated_at")] DateTimeOffset? UpdatedAt)
{
    /// <summary>
    /// One ticket element, tolerating a missing or blank id so a single bad
    /// row is skipped by <c>ListFrom</c> rather than failing the page.
    /// </summary>
    internal static Ticket? From(JsonElement item)
    {
        // The id is read before anything else, so a row without one returns null at once and the
        // caller can drop it without the other lookups.
        var id = JsonShapes.Text(item, "id");
        if (id is null) return null;

        // The requester arrives under contact, by name or else by email.
        var contact = JsonShapes.Object(item, "contact");
        return new Ticket(
            id,
            JsonShapes.Text(item, "subject"),
            JsonShapes.Text(item, "status"),
            JsonShapes.Text(item, "priority"),
            JsonShapes.Text(item, "description"),
            JsonShapes.Text(contact, "name", "email"),
            JsonShapes.Date(item, "created_at"),
            JsonShapes.Date(item, "updated_at"));
    }
}

/// <summary>
/// One page of tickets plus the total, which the server sends beside the page
/// so a list can size its scrollbar and say how many match a filter.
/// </summary>
public sealed record TicketPage(
    IReadOnlyList<Ticket> Items,
    int Total,
    int Page);

/// <summary>
/// One timeline comment on a ticket. <c>IsInternal</c> drives the internal-note
/// marker in the timeline; <c>AuthorName</c> drives the author-over-email rule
/// every timeline follows.
/// </summary>
public sealed record TicketComment(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("is_internal")] bool IsInternal,
    [property: JsonPropertyName("author_name")] string AuthorName,
    [property: JsonPropertyName("created_at")] DateTimeOffset? CreatedAt)
{
    /// <summary>
    /// One comment element. The author arrives hydrated under user as first
    /// and last name; when both are blank the display name, or else the
    /// email, stands in. A missing internal flag reads as a public comment.
    /// </summary>
    internal static TicketComment? From(JsonElement item)
    {
        var id = JsonShapes.Text(item, "id");
        if (id is null) return null;

        // One user object feeds both name parts and the fallback, so every author field comes from
        // the nested user rather than the comment row itself.
        var user = JsonShapes.Object(item, "user");
        var first = JsonFields.String(user, "first_name");
        var last = JsonFields.String(user, "last_name");
        // Joining with a space and trimming copes with a missing half: "Ana" and "" give "Ana "
        // and then "Ana". Two empty halves give "", which sends the name to the display-name or
        // email fallback below.
        var full = $"{first} {last}".Trim();

        return new TicketComment(
            id,
            JsonShapes.Text(item, "content"),
            JsonShapes.Bool(item, "is_internal") ?? false,
            full.Length > 0 ? full : JsonShapes.Text(user, "display_name", "email"),
            JsonShapes.Date(item, "created_at"));
    }
}

/// <summary>
/// The ticket idle poll. <c>open</c> counts tickets still unresolved and
/// <c>assigned_to_me</c> the agent's own queue, surfaced by the tabbar badge.
/// </summary>
public sealed record TicketCounts(
    [property: JsonPropertyName("open")] int? Open,
    [property: JsonPropertyName("assigned_to_me")] int? AssignedToMe)
{
    /// <summary>
    /// Reads both counts, treating a negative or missing figure as absent so
    /// the badge stays hidden rather than reading a bogus zero in red.
    /// </summary>
    internal static TicketCounts From(JsonElement body) =>
        new(Count(body, "open"), Count(body, "assigned_to_me"));

    private static int? Count(JsonElement body, string name)
    {
        var value = JsonShapes.Int(body, name);
        // The pattern `is >= 0` fails for both null and negative values, so both come back null
        // while zero is kept: -3 gives null, 0 gives 0, 5 gives 5.
        return value is >= 0 ? value : null;
    }
}

/// <summary>
/// The reply body: the comment text and whether it is an internal note.
/// </summary>
internal sealed record TicketCommentRequest(
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("is_internal")] bool IsInternal);
