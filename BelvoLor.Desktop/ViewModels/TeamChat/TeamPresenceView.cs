using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.TeamChat;

/// <summary>A team member's presence ("online", "away", "offline"): the raw state for the dot's
/// colour and its words.</summary>
public sealed record TeamPresenceView(string? State)
{
    /// <summary>Empty when no presence is known.</summary>
    public string Text => State is null ? string.Empty : L.PresenceText(State);
}
