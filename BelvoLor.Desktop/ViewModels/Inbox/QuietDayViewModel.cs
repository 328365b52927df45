using CommunityToolkit.Mvvm.ComponentModel;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>One weekday of the quiet weekend. The check box reports user changes only;
/// Set() flows the stored value in without echoing it back.</summary>
public sealed partial class QuietDayViewModel : ViewModelBase
{
    private readonly Action _changed;
    /// <summary>
    /// True only inside Set, so stored values flowing in are not reported as user changes.
    /// </summary>
    private bool _applying;

    public QuietDayViewModel(DayOfWeek day, Action changed)
    {
        _changed = changed;
        Day = day;
        Label = L.DayName(day);
    }

    public DayOfWeek Day { get; }

    public string Label { get; }

    [ObservableProperty] private bool _isChecked;

    internal void Set(bool value)
    {
        _applying = true;
        IsChecked = value;
        _applying = false;
    }

    partial void OnIsCheckedChanged(bool value)
    {
        // The callback carries no day or value; the owner re-reads every day's state.
        if (!_applying)
            _changed();
    }
}
