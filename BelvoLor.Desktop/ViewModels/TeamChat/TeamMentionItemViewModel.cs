/*
 * Holds a user's fixed id and display name, initials recomputed from the name on each read, and an
 * IsSelected flag generated as a change-notifying property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelvoLor.Desktop.ViewModels.TeamChat;

public sealed partial class TeamMentionItemViewModel(string userId, string displayName) : ViewModelBase
{
    public string UserId { get; } = userId;
    public string DisplayName { get; } = displayName;
    public string Initials => ChatFormatting.Initials(DisplayName);

    [ObservableProperty]
    private bool _isSelected;
}
