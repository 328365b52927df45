using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// The notification settings section over the shared <see cref="NotificationPreferencesStore"/>:
/// per-event switches, mute, quiet hours and sound. Every change is queued in the store, which
/// saves it and reports what the server did not take; stored values flow back in without being
/// sent again. Quiet hours are a form: edits stay on screen until they are applied.
/// </summary>
public sealed partial class NotificationSettingsViewModel : ViewModelBase
{
    private readonly ShellContext _context;
    private readonly NotificationPreferencesStore _store;
    /// <summary>Set while stored values flow in, so the change hooks do not save them back.</summary>
    private bool _applying;
    /// <summary>The quiet-hours form was edited and not applied; stored values leave it alone.</summary>
    private bool _quietEdited;

    public NotificationSettingsViewModel(ShellContext context)
    {
        _context = context;
        _store = context.NotificationPreferences;
        var first = (int)L.Culture.DateTimeFormat.FirstDayOfWeek;
        QuietDays = [.. Enumerable.Range(0, 7).Select(i => new QuietDayViewModel((DayOfWeek)((first + i) % 7), OnQuietEdited))];
        _store.Changed += (_, _) => Refresh();
        Refresh();
    }

    public ObservableCollection<NotificationEventSettingViewModel> Events { get; } = [];

    public IReadOnlyList<QuietDayViewModel> QuietDays { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFirstLoad))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFirstLoad))]
    public partial bool IsLoaded { get; private set; }

    /// <summary>Nothing to show yet: the first load is running.</summary>
    public bool IsFirstLoad => IsLoading && !IsLoaded;

    /// <summary>The last load's or save's failure, as the store reports it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorText { get; private set; }

    public bool HasError => ErrorText is not null;

    public bool IsMuted => _store.IsMuted;

    public string MuteText => NotificationMute.MutedText(_context) ?? L.NotMuted;

    public string MuteUntilMorningText => NotificationMute.UntilMorningText(_context.Time);

    [ObservableProperty]
    public partial bool SoundEnabled { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOverMidnight))]
    public partial string QuietFrom { get; set; } = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOverMidnight))]
    public partial string QuietTo { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool QuietEnabled { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasQuietError))]
    public partial string? QuietError { get; private set; }

    public bool HasQuietError => QuietError is not null;

    /// <summary>The quiet time ends on the next day, e.g. 22:00 to 07:00.</summary>
    public bool IsOverMidnight => QuietHours.IsTime(QuietFrom) && QuietHours.IsTime(QuietTo)
                                  && string.CompareOrdinal(QuietTo, QuietFrom) < 0;

    [ObservableProperty]
    public partial string QuietZoneText { get; private set; } = string.Empty;

    /// <summary>The section is shown: the first time a load that reports its failure, after that
    /// the store's silent refresh.</summary>
    public Task OnShownAsync() => LoadAsync(force: !_store.IsLoaded);

    [RelayCommand]
    private Task ReloadAsync() => LoadAsync(force: true);

    [RelayCommand]
    private Task MuteOneHourAsync() => _store.SaveAsync(new SetMutedUntil(_context.Time.GetUtcNow().AddHours(1)));

    [RelayCommand]
    private Task MuteFourHoursAsync() => _store.SaveAsync(new SetMutedUntil(_context.Time.GetUtcNow().AddHours(4)));

    [RelayCommand]
    private Task MuteUntilMorningAsync() => _store.SaveAsync(new SetMutedUntil(NotificationMute.NextMorning(_context.Time)));

    [RelayCommand(CanExecute = nameof(IsMuted))]
    private Task UnmuteAsync() => _store.SaveAsync(new SetMutedUntil(null));

    /// <summary>Checks the form and queues it: times as HH:mm that differ, and at least one day
    /// while quiet hours are on.</summary>
    [RelayCommand]
    private Task ApplyQuietAsync()
    {
        var days = QuietDays.Where(d => d.IsChecked).Select(d => (int)d.Day).Order().ToList();
        QuietError = !QuietHours.IsTime(QuietFrom) || !QuietHours.IsTime(QuietTo) ? L.QuietInvalidTime
            : QuietFrom == QuietTo ? L.QuietSameTime
            : QuietEnabled && days.Count == 0 ? L.QuietNoDay
            : null;
        if (QuietError is not null) return Task.CompletedTask;
        _quietEdited = false;
        return _store.SaveAsync(new SetQuietHours(new QuietHours(QuietEnabled, QuietZone(), days, QuietFrom, QuietTo)));
    }

    private async Task LoadAsync(bool force)
    {
        IsLoading = true;
        try
        {
            await _store.LoadAsync(force);
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSoundEnabledChanged(bool value)
    {
        if (!_applying) _ = _store.SaveAsync(new SetSound(value));
    }

    partial void OnQuietFromChanged(string value) => OnQuietEdited();

    partial void OnQuietToChanged(string value) => OnQuietEdited();

    partial void OnQuietEnabledChanged(bool value) => OnQuietEdited();

    private void OnQuietEdited()
    {
        if (_applying) return;
        _quietEdited = true;
        QuietError = null;
    }

    /// <summary>Re-reads the store: the switches, the mute, the sound and, unless it is being
    /// edited, the quiet-hours form.</summary>
    private void Refresh()
    {
        IsLoaded = _store.IsLoaded;
        ErrorText = _store.Error;
        OnPropertyChanged(nameof(IsMuted));
        OnPropertyChanged(nameof(MuteText));
        OnPropertyChanged(nameof(MuteUntilMorningText));
        UnmuteCommand.NotifyCanExecuteChanged();
        if (_store.Current is not { } current) return;

        if (!Events.Select(e => e.Name).SequenceEqual(current.KnownEvents))
        {
            Events.Clear();
            foreach (var name in current.KnownEvents)
                Events.Add(new NotificationEventSettingViewModel(name, (n, on) => _ = _store.SaveAsync(new SetInApp(n, on))));
        }
        foreach (var setting in Events) setting.Apply(current);

        _applying = true;
        SoundEnabled = current.SoundEnabled;
        var quiet = current.QuietHours;
        if (!_quietEdited)
        {
            QuietEnabled = quiet?.Enabled ?? false;
            QuietFrom = quiet?.Start ?? string.Empty;
            QuietTo = quiet?.End ?? string.Empty;
            foreach (var day in QuietDays) day.Set(quiet?.Days.Contains((int)day.Day) == true);
        }
        _applying = false;
        QuietZoneText = quiet?.TimeZone is { } stored && !TimeZoneInfo.TryFindSystemTimeZoneById(stored, out _)
            ? L.QuietUnknownZone(stored, LocalZone())
            : L.QuietZone(QuietZone());
    }

    /// <summary>The stored zone while the system knows it, else the device's own.</summary>
    private string QuietZone() =>
        _store.Current?.QuietHours?.TimeZone is { } stored && TimeZoneInfo.TryFindSystemTimeZoneById(stored, out _)
            ? stored
            : LocalZone();

    /// <summary>The device's zone by its IANA name, which the server stores.</summary>
    private string LocalZone()
    {
        var zone = _context.Time.LocalTimeZone;
        return zone.HasIanaId ? zone.Id
            : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana
            : zone.Id;
    }
}
