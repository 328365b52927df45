/*
 * Holds paging and filter options for conversation lists and turns them into a URL query string.
 * Page and page_size are always emitted; every other option is added only when it has a non-empty
 * value, escaped, with dates normalised to UTC.
 */
namespace BelvoLor.Client.Api;

using System.Globalization;

/// <summary>Query parameters for the conversation list endpoints.</summary>
public sealed record ConversationQuery
{
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 20;
    public IReadOnlyList<string>? Statuses { get; init; }
    public string? Priority { get; init; }
    public string? Search { get; init; }
    public string? AssignedTo { get; init; }
    public string? WidgetId { get; init; }
    public string? VisitorId { get; init; }
    public bool? IncludeArchived { get; init; }
    public DateTimeOffset? DateFrom { get; init; }
    public DateTimeOffset? DateTo { get; init; }

    /// <summary>Serialises into the server's snake_case query grammar.</summary>
    internal string ToQueryString()
    {
        var parameters = new List<string>
        {
            $"page={Page.ToString(CultureInfo.InvariantCulture)}",
            $"page_size={PageSize.ToString(CultureInfo.InvariantCulture)}"
        };

        // Null and empty values are skipped, so unset filters leave no key at all.
        void Add(string name, string? value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                parameters.Add($"{name}={Uri.EscapeDataString(value)}");
            }
        }

        // Statuses are comma-joined before escaping, so [open, closed] gives status=open%2Cclosed;
        // an empty list is omitted.
        Add("status", Statuses is { Count: > 0 } ? string.Join(',', Statuses) : null);
        Add("priority", Priority);
        Add("search", Search);
        Add("assigned_to", AssignedTo);
        Add("widget_id", WidgetId);
        Add("visitor_id", VisitorId);
        Add("include_archived", IncludeArchived is { } archived ? archived ? "true" : "false" : null);
        Add("date_from", FormatDate(DateFrom));
        Add("date_to", FormatDate(DateTo));

        return string.Join('&', parameters);
    }

    /// <summary>
    /// A time of 10:30 at +02:00 becomes 08:30:00Z; null yields null and drops the parameter.
    /// </summary>
    private static string? FormatDate(DateTimeOffset? value) =>
        value?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
