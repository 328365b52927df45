using CommunityToolkit.Mvvm.ComponentModel;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// One entry of the priority menu: the API value, its localized label, and whether it is the chosen one.
public sealed partial class PriorityOption(string value, string label) : ObservableObject
{
    public string Value { get; } = value;

    public string Label { get; } = label;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
