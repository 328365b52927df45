/*
 * Wraps a team member and derives each display value from it on every read, with empty strings
 * standing for absent email, presence or counts.
 */
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// Presentation wrapper for a team member, exposing presence state.
public sealed class TeamMemberItemViewModel
{
    public TeamMemberItemViewModel(TeamMember member) => Member = member;

    public TeamMember Member { get; }

    public string UserId => Member.UserId;

    public string DisplayName => Member.DisplayName;

    public string Email => Member.Email ?? string.Empty;

    public bool HasEmail => Email.Length > 0;

    public string Initials => ChatFormatting.Initials(Member.DisplayName);

    public string PresenceText => L.PresenceText(Member.Presence);

    public bool HasPresence => PresenceText.Length > 0;

    /// <summary>
    /// Presence is compared with exact lowercase strings, so any other value leaves both IsOnline
    /// and IsAway false.
    /// </summary>
    public bool IsOnline => Member.Presence == "online";

    public bool IsAway => Member.Presence == "away";

    public string OpenConversationsText =>
        Member.OpenConversations is { } count ? L.OpenConversations(count) : string.Empty;

    public bool HasOpenConversations => OpenConversationsText.Length > 0;

    /// <summary>
    /// Empty parts are skipped, so a member with no presence text and no count yields just the
    /// display name.
    /// </summary>
    public string AutomationName =>
        string.Join(", ", new[] { DisplayName, PresenceText, OpenConversationsText }
            .Where(t => t.Length > 0));
}
