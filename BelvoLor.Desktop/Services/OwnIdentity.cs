using BelvoLor.Client.Auth;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.Services;

/// <summary>The signed-in agent as the screens need them: the name their messages carry, the id
/// conversations are assigned to, and their language.</summary>
public sealed class OwnIdentity(UserInfo user)
{
    public string DisplayName { get; } = user.DisplayName;

    /// <summary>The id an assignment to this agent names: the account's uuid where it has one.</summary>
    public string AssignmentId { get; } = user.Uuid ?? user.Id;

    /// <summary>The agent's own language, or the UI language when the profile names none.</summary>
    public string Language { get; } = user.Language ?? L.LanguageCode;

    /// <summary>Whether the id (a sender, assignee or reactor) is this agent, by either of their ids.</summary>
    public bool Is(string? userId) => userId is not null && (userId == user.Id || userId == user.Uuid);
}
