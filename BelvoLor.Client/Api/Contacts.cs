using System.Globalization;
using System.Text;
using System.Text.Json;

namespace BelvoLor.Client.Api;

/// <summary>
/// One CRM contact linked to a visitor, in the shape the workspace serialises it.
/// </summary>
/// <remarks>
/// A contact is not the same thing as its visitor: the visitor is the
/// anonymous browser identity the chat runs under, and the contact is the
/// CRM record (email, company, tags, score) that may or may not be known yet.
/// Every field except <see cref="Id"/> is nullable because nothing about a
/// contact is guaranteed — a brand-new visitor legitimately has no email.
/// The four known types (<c>visitor</c>, <c>contact</c>, <c>lead</c>,
/// <c>customer</c>) are an open set, so the type stays a plain string rather
/// than an enum the server could outgrow.
/// </remarks>
public sealed record Contact(
    string Id,
    string? Email,
    string? Name,
    string? Phone,
    string? Company,
    string? Notes,
    string? Type,
    IReadOnlyList<string> Tags,
    bool HasOtherTags,
    int? Score,
    string? VisitorId,
    DateTimeOffset? LastActivityAt,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? DeletedAt,
    ContactCompany? CompanyData)
{
    /// <summary>The types this client knows how to label. Not exhaustive — see the class remark.</summary>
    public static readonly IReadOnlyList<string> KnownTypes
        = ["visitor", "contact", "lead", "customer"];

    /// <summary>Builds a contact from one element of the workspace's <c>data</c> array.</summary>
    internal static Contact? From(JsonElement item)
    {
        // Id is the only required field. A non-object element or one without a text "id" yields
        // null rather than a half-built contact, and callers must expect that.
        if (item.ValueKind != JsonValueKind.Object ||
            JsonShapes.Text(item, "id") is not { } id)
            return null;

        // The second value feeds HasOtherTags, which marks that some server tags could not be
        // shown.
        var (tags, droppedTags) = ReadTags(item);

        return new Contact(
            Id: id,
            Email: JsonShapes.Text(item, "email"),
            Name: JsonShapes.Text(item, "name"),
            Phone: JsonShapes.Text(item, "phone"),
            Company: JsonShapes.Text(item, "company"),
            Notes: JsonShapes.Text(item, "notes"),
            Type: JsonShapes.Text(item, "type"),
            Tags: tags,
            HasOtherTags: droppedTags,
            Score: JsonShapes.Int(item, "score"),
            VisitorId: JsonShapes.Text(item, "visitor_id"),
            LastActivityAt: JsonShapes.Date(item, "last_activity_at"),
            CreatedAt: JsonShapes.Date(item, "created_at"),
            DeletedAt: JsonShapes.Date(item, "deleted_at"),
            CompanyData: ContactCompany.From(JsonShapes.Object(item, "company_data")));
    }

    /// <summary>
    /// Reads the <c>tags</c> array, defensively. Non-empty string elements are
    /// kept; any other element (an empty string, a <c>null</c>, a non-string)
    /// is skipped and reported through the second value.
    /// </summary>
    private static (IReadOnlyList<string> Tags, bool Other) ReadTags(JsonElement item)
    {
        // A missing or non-array "tags" gives an empty list with the flag false, so absence is
        // never reported as dropped tags.
        if (!item.TryGetProperty("tags", out var tags) ||
            tags.ValueKind != JsonValueKind.Array)
            return (Array.Empty<string>(), false);

        var list = new List<string>();
        var dropped = false;

        foreach (var element in tags.EnumerateArray())
        {
            // Only non-empty strings survive. Any other element sets the flag, so ["vip", "",
            // null, 3] yields ["vip"] with the flag true, and the label knows the list is
            // incomplete.
            if (element.ValueKind == JsonValueKind.String &&
                element.GetString() is { Length: > 0 } tag)
                list.Add(tag);
            else
                dropped = true;
        }

        return (list, dropped);
    }
}

/// <summary>
/// The company fields surfaced on a contact — a flat projection of the
/// <c>company_data</c> sub-object the workspace serialises.
/// </summary>
/// <remarks>
/// Every field may be <c>null</c>.
/// </remarks>
public sealed record ContactCompany(string? Name, string? Website, string? Industry)
{
    /// <summary>Builds the record straight from a <c>company_data</c> element, or nothing when the value is not an object.</summary>
    internal static ContactCompany? From(JsonElement? item)
    {
        // A null element and a non-object value both give no company data.
        if (item is not { ValueKind: JsonValueKind.Object } company)
            return null;

        return new ContactCompany(
            Name: JsonShapes.Text(company, "name"),
            Website: JsonShapes.Text(company, "website"),
            Industry: JsonShapes.Text(company, "industry"));
    }
}

/// <summary>
/// One page of a contacts listing.
/// </summary>
/// <param name="Items">The contacts on this page, in the order the server returned them.</param>
/// <param name="Total">
/// The number of contacts matching the query across <b>all</b> pages — what
/// drives a list's page count, not the length of <paramref name="Items"/>.
/// </param>
/// <param name="Page">The 1-based page these items belong to, echoed back by the server.</param>
public sealed record ContactPage(IReadOnlyList<Contact> Items, int Total, int Page);

/// <summary>
/// The knobs the contacts list exposes, mirroring the web interface.
/// </summary>
public sealed record ContactQuery
{
    /// <summary>The ceiling on <see cref="PageSize"/> — anything larger is clamped, not rejected.</summary>
    public const int MaxPageSize = 100;

    /// <summary>The 1-based page to fetch. Values below 1 are clamped to the first page.</summary>
    public int Page { get; init; } = 1;

    /// <summary>The page size, clamped to the range 1–<see cref="MaxPageSize"/> when the request is built.</summary>
    public int PageSize { get; init; } = 25;

    /// <summary>
    /// Free-text search. Blank or <c>null</c> disables it; otherwise it is
    /// trimmed and escaped before it goes into the query string.
    /// </summary>
    public string? Search { get; init; }

    /// <summary>
    /// Orders by lead score instead of the workspace's default order.
    /// </summary>
    public bool SortByScore { get; init; }

    /// <summary>Encodes the query as the query string the endpoint expects, always leading with pagination.</summary>
    internal string ToQueryString()
    {
        // Pagination always leads and is clamped here rather than rejected. Page 0 with PageSize
        // 500 encodes as "page=1&page_size=100". The invariant culture keeps the digits plain
        // whatever the current culture is.
        var parts = new List<string>
        {
            "page=" + Math.Max(1, Page).ToString(CultureInfo.InvariantCulture),
            "page_size=" + Math.Clamp(PageSize, 1, MaxPageSize).ToString(CultureInfo.InvariantCulture),
        };

        // Whitespace-only search is omitted entirely. Otherwise it is trimmed before escaping, so
        // " a b " becomes "search=a%20b".
        if (!string.IsNullOrWhiteSpace(Search))
            parts.Add("search=" + Uri.EscapeDataString(Search.Trim()));

        if (SortByScore)
            parts.Add("sort_by=score");

        // No leading '?' is added, so the caller must supply the separator when attaching this to
        // a path.
        return string.Join('&', parts);
    }
}
