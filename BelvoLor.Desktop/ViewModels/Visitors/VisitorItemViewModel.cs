using CommunityToolkit.Mvvm.ComponentModel;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Visitors;

// A live visitor in a site's Live Visitors list. Wraps the server's LiveVisitorEntry
// rather than repeating it: the engagement facts live in Entry and the UI binds them
// directly through the delegating properties below; Presence follows the visitor's own
// beats and IsOpen only tracks the open detail card.
public sealed partial class VisitorItemViewModel : ViewModelBase
{
    /// <summary>
    /// Every property derived from Entry is listed here, so replacing Entry raises change
    /// notifications for all of them; a new derived property must be added to this list or the UI
    /// will not refresh it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(DisplayName), nameof(Initials), nameof(HasVisitor), nameof(DetailText),
        nameof(InConversation), nameof(AutomationName))]
    public partial LiveVisitorEntry Entry { get; private set; }

    /// <summary>
    /// AutomationName depends on both Entry and Presence, so it appears in both notification lists.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PresenceText), nameof(IsOnline), nameof(AutomationName))]
    public partial string Presence { get; private set; }

    // Whether this row's details card is expanded.
    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    public VisitorItemViewModel(LiveVisitorEntry entry)
    {
        Entry = entry;
        // Presence starts from the entry's own status but is kept separately, so heartbeats can
        // change it without replacing Entry.
        Presence = entry.PresenceStatus;
    }

    public string SessionId => Entry.SessionId;
    public string? VisitorId => Entry.Visitor?.Id;
    public bool HasVisitor => Entry.Visitor is not null;

    // The visitor's stored name, else their email (a lead's minimum), else "Anonymous".
    public string DisplayName => VisitorSessionDetails.Shorten(
        Entry.Visitor?.Name is { Length: > 0 } name ? name
        : Entry.Visitor?.Email is { Length: > 0 } email ? email
        : L.VisitorAnonymous);

    // Initials for the avatar bubble; "?" when the session has no identity yet.
    public string Initials => HasVisitor ? ChatFormatting.Initials(DisplayName) : "?";

    public string PresenceText => L.VisitorPresence(Presence);
    /// <summary>
    /// Only the exact lowercase string "online" counts as online; any other tier, including a
    /// differently cased one, reads as offline.
    /// </summary>
    public bool IsOnline => Presence == "online";

    // The agent is mid-conversation with this visitor.
    public bool InConversation => Entry.ActiveConversationId is not null;

    // Visit facts as a centered-dot-joined line — null parts are skipped, so anonymous
    // sessions still get a line: "New · 5 pages · since 14:32".
    public string DetailText
    {
        get
        {
            // Each part is null when the server omitted that fact, so a session with no facts
            // yields an empty string rather than stray separators.
            string?[] parts =
            [
                Entry.IsReturning is { } returning
                    ? (returning ? L.VisitorReturning : L.VisitorNew) : null,
                Entry.PageCount is { } count ? L.VisitorPageCount(count) : null,
                Entry.StartedAt is { } startedAt
                    ? L.VisitorSince(startedAt.ToLocalTime().ToString("t", L.Culture)) : null,
            ];
            return string.Join(" · ", parts.Where(s => s is not null));
        }
    }

    // The row's accessibility name — identity, presence, and engagement in one breath, so
    // a screen-reader user tabbing the list gets the same glance a sighted admin does.
    public string AutomationName => string.Join(", ", new[]
    {
        DisplayName, PresenceText, InConversation ? L.VisitorInConversation : null,
    }.Where(s => !string.IsNullOrEmpty(s)));

    // Full refresh from the server — reconciliation updates the entry wholesale.
    internal void Update(LiveVisitorEntry updated, string presence)
    {
        // Entry is assigned before Presence, so each assignment raises its own notifications and
        // AutomationName is raised twice per update.
        Entry = updated;
        Presence = presence;
    }

    // A live heartbeat updated the presence tier only.
    internal void ApplyPresence(string status) => Presence = status;
}
