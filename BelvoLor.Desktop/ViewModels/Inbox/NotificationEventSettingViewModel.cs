using CommunityToolkit.Mvvm.ComponentModel;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>One switchable notification event on the Inbox card. The toggle reports user changes
/// only; Apply() flows the stored value in without echoing it back.</summary>
public sealed partial class NotificationEventSettingViewModel : ViewModelBase
{
    private readonly Action<string, bool> _changed;
    /// <summary>
    /// Set while Apply writes stored values, so the change hook does not send them back as user
    /// edits.
    /// </summary>
    private bool _applying;

    public NotificationEventSettingViewModel(string name, Action<string, bool> changed)
    {
        _changed = changed;
        Name = name;
        Label = L.NotificationEventName(name);
        _pushText = string.Empty;
    }

    public string Name { get; }

    public string Label { get; }

    [ObservableProperty] private bool _isOn;

    [ObservableProperty] private bool _canSwitch;

    [ObservableProperty] private string _pushText;

    public string? HintText => CanSwitch ? null : L.EventNotSwitchable;

    /// <summary>Flows the current settings in: the switch's value, whether it can be switched at
    /// all, and the status shown on its line.</summary>
    internal void Apply(NotificationPreferences preferences)
    {
        _applying = true;
        // An event with no in-app value shows as off.
        IsOn = preferences.InApp(Name) ?? false;
        CanSwitch = preferences.CanSwitch(Name);
        PushText = L.PushState(preferences.Push(Name));
        _applying = false;
        // HintText follows CanSwitch but is computed, so it needs its own notification.
        OnPropertyChanged(nameof(HintText));
    }

    partial void OnIsOnChanged(bool value)
    {
        // A switch that cannot be changed never sends a change, even if the view flips it.
        if (_applying || !CanSwitch)
            return;
        _changed(Name, value);
    }
}
