using System.Text.Json;

namespace BelvoLor.Client.Api;

/// <summary>A browsing session on the connected site.</summary>
/// <param name="Id">The server-assigned id.</param>
/// <param name="IsActive">The server-reported liveness flag.</param>
/// <param name="Status">The lifecycle state.</param>
/// <param name="PresenceStatus">The presence indicator.</param>
/// <param name="StartedAt">When the session opened.</param>
/// <param name="EndedAt">When the session closed.</param>
/// <param name="LastInteractionAt">The most recent interaction.</param>
/// <param name="ReferrerDomain">The referring domain.</param>
/// <param name="UtmSource">The UTM source.</param>
/// <param name="UtmMedium">The UTM medium.</param>
/// <param name="UtmCampaign">The UTM campaign.</param>
/// <param name="Country">The country.</param>
/// <param name="Language">The language.</param>
/// <param name="Device">The device.</param>
/// <param name="Browser">The browser.</param>
/// <param name="Os">The operating system.</param>
/// <param name="Pageviews">The pages viewed.</param>
public sealed record VisitorSession(
    string Id,
    bool? IsActive,
    string? Status,
    string? PresenceStatus,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndedAt,
    DateTimeOffset? LastInteractionAt,
    string? ReferrerDomain,
    string? UtmSource,
    string? UtmMedium,
    string? UtmCampaign,
    string? Country,
    string? Language,
    string? Device,
    string? Browser,
    string? Os,
    IReadOnlyList<VisitorPageview> Pageviews)
{
    internal static VisitorSession? From(JsonElement item)
    {
        // A session needs an object with a text id. Anything else yields null, so callers must be
        // ready to skip entries. Every other field may be absent and stays null.
        if (item.ValueKind != JsonValueKind.Object || JsonShapes.Text(item, "id") is not { } id)
        {
            return null;
        }

        // Pageview entries that are not objects map to null and are removed by OfType, so the list
        // can be shorter than the JSON array.
        return new VisitorSession(
            id,
            JsonShapes.Bool(item, "is_active"),
            JsonShapes.Text(item, "status"),
            JsonShapes.Text(item, "presence_status"),
            JsonShapes.Date(item, "started_at"),
            JsonShapes.Date(item, "ended_at"),
            JsonShapes.Date(item, "last_interaction_at"),
            JsonShapes.Text(item, "referrer_domain"),
            JsonShapes.Text(item, "utm_source"),
            JsonShapes.Text(item, "utm_medium"),
            JsonShapes.Text(item, "utm_campaign"),
            JsonShapes.Text(item, "country"),
            JsonShapes.Text(item, "language"),
            JsonShapes.Text(item, "device"),
            JsonShapes.Text(item, "browser"),
            JsonShapes.Text(item, "os"),
            LiveVisitors.Array(item, "pageviews").Select(VisitorPageview.From).OfType<VisitorPageview>().ToList());
    }
}

/// <summary>A pageview recorded during a visitor session.</summary>
/// <param name="EventType">The event type, <c>pageview</c> for a page view.</param>
/// <param name="Url">The viewed URL.</param>
/// <param name="Title">The page title.</param>
/// <param name="DurationSeconds">How long the page was viewed.</param>
/// <param name="Timestamp">When the view happened.</param>
public sealed record VisitorPageview(
    string? EventType,
    string? Url,
    string? Title,
    int? DurationSeconds,
    DateTimeOffset? Timestamp)
{
    /// <summary>The <c>pageview</c> event type.</summary>
    public const string Pageview = "pageview";

    /// <summary>
    /// Every pageview field is optional. The JSON key "duration" feeds DurationSeconds.
    /// </summary>
    internal static VisitorPageview? From(JsonElement item) =>
        item.ValueKind != JsonValueKind.Object
            ? null
            : new VisitorPageview(
                JsonShapes.Text(item, "event_type"),
                JsonShapes.Text(item, "url"),
                JsonShapes.Text(item, "title"),
                JsonShapes.Int(item, "duration"),
                JsonShapes.Date(item, "timestamp"));

    /// <summary>Reduces a full URL to the host plus path, dropping the scheme, query string, and fragment.</summary>
    /// <param name="url">The URL to clean.</param>
    /// <returns>The host and path, or <see langword="null"/> when the URL cannot be parsed.</returns>
    public static string? CleanUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) is not true || uri.Scheme is not ("http" or "https"))
        {
            return null;
        }

        return uri.Host + (uri.AbsolutePath is "/" ? string.Empty : uri.AbsolutePath);
    }
}
