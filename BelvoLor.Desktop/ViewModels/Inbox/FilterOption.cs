/*
 * Pairs a fixed inbox filter and label with an observable count; setting Count also raises a
 * change notice for HasCount.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// Selectable inbox filter including the live conversation count.
public sealed partial class FilterOption : ObservableObject
{
    public FilterOption(InboxFilter filter, string label)
    {
        Filter = filter;
        Label = label;
    }

    public InboxFilter Filter { get; }

    public string Label { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCount))]
    public partial int? Count { get; set; }

    /// <summary>
    /// Null, zero or negative counts all read as no count.
    /// </summary>
    public bool HasCount => Count is > 0;
}
