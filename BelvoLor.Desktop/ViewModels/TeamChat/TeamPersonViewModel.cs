using BelvoLor.Client.Api;

namespace BelvoLor.Desktop.ViewModels.TeamChat;

/// <summary>
/// Presentation wrapper for one company user in the administrator directory.
/// </summary>
public sealed class TeamPersonViewModel
{
    /// <summary>
    /// Kept after construction so Initials is computed from the member's display name each time it
    /// is read rather than stored.
    /// </summary>
    private readonly TeamMember _member;

    /// <summary>
    /// Creates one directory row.
    /// </summary>
    /// <param name="member">Validated team directory member returned by <see cref="BelvoLorApi.GetTeamMembersAsync"/>.</param>
    public TeamPersonViewModel(TeamMember member)
    {
        _member = member;
        UserId = _member.UserId;
        DisplayName = _member.DisplayName;
        // A null email becomes an empty string so HasEmail can test the length alone. An empty
        // email sent by the server is therefore treated the same as an absent one.
        Email = _member.Email ?? string.Empty;
        Presence = new TeamPresenceView(_member.Presence);
    }

    /// <summary>Immutable user id used to create direct chats.</summary>
    public string UserId { get; }

    /// <summary>Immutable display name from the team directory.</summary>
    public string DisplayName { get; }

    /// <summary>Optional user email for client-side search; empty means the field was absent.</summary>
    public string Email { get; }

    /// <summary>Whether the directory response contained an email field for this user.</summary>
    public bool HasEmail => Email.Length > 0;

    /// <summary>Two-letter monogram used when no avatar image is shown in the directory.</summary>
    public string Initials => ChatFormatting.Initials(_member.DisplayName);

    /// <summary>Session presence state reported by the Server; it is not a login account state.</summary>
    public TeamPresenceView Presence { get; }

    /// <summary>Accessible name for one complete directory row including its current online status.</summary>
    public string AutomationName => Presence.Text.Length > 0 ? DisplayName + ", " + Presence.Text : DisplayName;
}
