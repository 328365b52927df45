using BelvoLor.Client.Api;

namespace BelvoLor.Desktop.ViewModels.TeamChat;

public sealed class TeamPersonViewModel
{
    private readonly TeamMember member;

    public TeamPersonViewModel(TeamMember member)
    {
        this.member = member;
        UserId = member.UserId;
        DisplayName = member.DisplayName;
        // A null address becomes an empty string, so Email is never null and HasEmail can test its
        // length alone.
        Email = member.Email ?? string.Empty;
    }

    public string UserId { get; }

    public string DisplayName { get; }

    public string Email { get; }

    public bool HasEmail => Email.Length > 0;

    /// <summary>
    /// Computed on each read from the member's name.
    /// </summary>
    public string Initials => ChatFormatting.Initials(member.DisplayName);
}
