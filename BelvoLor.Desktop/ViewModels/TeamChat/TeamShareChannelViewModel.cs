using CommunityToolkit.Mvvm.ComponentModel;

namespace BelvoLor.Desktop.ViewModels.TeamChat;

/// <summary>
/// A team channel a conversation can be shared to; IsSelected marks the one picked.
/// </summary>
public sealed partial class TeamShareChannelViewModel(string id, string title) : ViewModelBase
{
    public string Id { get; } = id;
    public string Title { get; } = title;

    [ObservableProperty]
    private bool _isSelected;
}
