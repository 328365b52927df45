using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Inbox;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelvoLor.Desktop.ViewModels;

/// <summary>
/// The agent's own availability: the dot on the avatar, the choice in the account menu, and the
/// bar over the sections while it is anything but online.
/// </summary>
public sealed partial class AvailabilityViewModel(BelvoLorApi api, ShellContext context) : ViewModelBase, IAvailabilitySource
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel), nameof(IsOnline), nameof(IsBusy), nameof(IsOffline), nameof(IsNotOnline), nameof(BannerText))]
    public partial string Status { get; private set; } = AvailabilityStatuses.Online;

    public event EventHandler? StatusChanged;

    public string StatusLabel => L.Availability(Status);

    public bool IsOnline => Status == AvailabilityStatuses.Online;

    public bool IsBusy => Status == AvailabilityStatuses.Busy;

    public bool IsOffline => Status == AvailabilityStatuses.Offline;

    public bool IsNotOnline => !IsOnline;

    public string BannerText => L.AvailabilityHint(Status);

    /// <summary>A status the server does not state reads as online.</summary>
    public async Task LoadAsync()
    {
        try
        {
            Status = await api.GetAvailabilityAsync() ?? AvailabilityStatuses.Online;
        }
        catch (Exception ex)
        {
            context.Observe(ex);
        }
    }

    /// <summary>Shown at once; a refused change goes back to the status before it.</summary>
    [RelayCommand]
    private async Task SetAvailabilityAsync(string status)
    {
        var previous = Status;
        Status = status;
        try
        {
            await api.SetAvailabilityAsync(status);
        }
        catch (Exception ex)
        {
            Status = previous;
            context.Report(ex);
        }
    }

    partial void OnStatusChanged(string value) => StatusChanged?.Invoke(this, EventArgs.Empty);
}
