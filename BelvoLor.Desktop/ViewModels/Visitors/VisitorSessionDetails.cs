using System;
using System.Collections.Generic;
using System.Linq;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Visitors;

/// <summary>
/// Display-safe snapshot of one visitor session, built from metadata and
/// pageview activity. Visitor-controlled strings are plain text only: they are
/// shown as text and are never parsed as Markdown, HTML, or links.
/// </summary>
public sealed class VisitorSessionDetails
{
    // Visitor-controlled strings are untrusted and may be very long;
    // cap every displayed value so a single oversized field cannot blow up the
    // list item.
    private const int MaxLength = 200;

    /// <summary>
    /// Every display string is computed once here, so the snapshot does not change if the session's
    /// data changes later; build a new instance to refresh it.
    /// </summary>
    public VisitorSessionDetails(VisitorSession session)
    {
        Session = session;

        var current = VisitorSessions.CurrentPage(session);
        var currentTitle = current?.Title;
        // With no current page, CurrentPage stays empty so HasCurrentPage is false; an empty title
        // falls back to the cleaned URL.
        CurrentPage = current is null ? string.Empty : Shorten(
            !string.IsNullOrEmpty(currentTitle) ? currentTitle : VisitorPageview.CleanUrl(current.Url));
        CurrentPageAddress = Shorten(VisitorPageview.CleanUrl(current?.Url));

        // Only "pageview" events are listed, newest first; entries without a timestamp sort last
        // as MinValue.
        Pages = session.Pageviews
            .Where(p => p.EventType == "pageview")
            .OrderByDescending(p => p.Timestamp ?? DateTimeOffset.MinValue)
            .Select(p =>
            {
                var title = p.Title;
                var label = Shorten(!string.IsNullOrEmpty(title) ? title : VisitorPageview.CleanUrl(p.Url));
                var address = Shorten(VisitorPageview.CleanUrl(p.Url));
                // Durations round to whole minutes with a floor of one, so 20 seconds shows as 1
                // minute and 150 seconds as 3 (halves round up); zero, negative or missing shows
                // nothing.
                var duration = p.DurationSeconds is > 0
                    ? L.VisitorMinutes(Math.Max(1, (int)Math.Round(p.DurationSeconds.Value / 60d, MidpointRounding.AwayFromZero)))
                    : string.Empty;
                return new VisitorPageItem(label, address, duration);
            })
            .ToList();

        // Blank parts are dropped before joining, so a referrer alone shows no stray separator,
        // for example "example.org · google / cpc".
        Source = Shorten(string.Join(" · ",
            new[]
            {
                session.ReferrerDomain,
                string.Join(" / ", new[] { session.UtmSource, session.UtmMedium, session.UtmCampaign }
                    .Where(v => !string.IsNullOrWhiteSpace(v)))
            }.Where(v => !string.IsNullOrWhiteSpace(v))));
        Country = Shorten(session.Country);
        Language = Shorten(session.Language);
        Device = Shorten(L.VisitorDeviceName(session.Device));
        Browser = Shorten(string.Join(" / ",
            new[] { session.Browser, session.Os }.Where(v => !string.IsNullOrWhiteSpace(v))));
        StartedText = session.StartedAt is { } started ? ChatFormatting.ConversationTimestamp(started) : string.Empty;
        // Counts the same "pageview" filter as Pages, so the count matches the list length.
        PageCountText = L.VisitorPageCount(session.Pageviews.Count(p => p.EventType == "pageview"));
    }

    public VisitorSession Session { get; }
    public bool IsActive => Session.IsActive == true;

    public string CurrentPage { get; }
    public bool HasCurrentPage => CurrentPage.Length > 0;
    public string CurrentPageAddress { get; }

    public IReadOnlyList<VisitorPageItem> Pages { get; }
    public bool HasPages => Pages.Count > 0;

    /// <summary>Referrer domain plus UTM values, if any.</summary>
    public string Source { get; }
    public bool HasSource => Source.Length > 0;

    public string Country { get; }
    public bool HasCountry => Country.Length > 0;
    public string Language { get; }
    public bool HasLanguage => Language.Length > 0;
    public string Device { get; }
    public bool HasDevice => Device.Length > 0;
    public string Browser { get; }
    public bool HasBrowser => Browser.Length > 0;

    public string StartedText { get; }
    public string PageCountText { get; }

    /// <summary>
    /// Truncation keeps the first 200 characters and appends an ellipsis; null becomes empty so
    /// every Has flag stays false.
    /// </summary>
    internal static string Shorten(string? value) => value is null ? string.Empty
        : value.Length > MaxLength ? value[..MaxLength] + "…" : value;
}
