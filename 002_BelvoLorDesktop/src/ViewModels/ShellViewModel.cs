using BelvoLor.Client.Api;
using BelvoLor.Client.Auth;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Inbox;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelvoLor.Desktop.ViewModels;

/// <summary>
/// The signed-in window: the sections on the rail, the open conversation, the account menu and the
/// banners. One is created per sign-in and disposed with it.
/// </summary>
public sealed partial class ShellViewModel : ViewModelBase, IDisposable
{
    private readonly BelvoLorApi _api;
    private readonly FileServices _files;
    private readonly NotificationServices _notifications;
    private readonly AuthSession _session;
    private readonly IAppSettingsStore _settings;
    private readonly IUrlLauncher _urlLauncher;
    private readonly RealtimeClientFactory _realtimeFactory;
    private readonly IUserActivityMonitor _activity;
    private readonly IClipboardService _clipboard;
    private readonly IAudioRecorder _recorder;
    private readonly PolicySettings _policies;

    public ShellViewModel(BelvoLorApi api, FileServices files, NotificationServices notifications, AuthSession session,
        IAppSettingsStore settings, IUrlLauncher urlLauncher, RealtimeClientFactory realtimeFactory,
        IUserActivityMonitor activity, IClipboardService clipboard, IAudioRecorder recorder, AboutViewModel about,
        PolicySettings policies)
    {
        _api = api;
        _files = files;
        _notifications = notifications;
        _session = session;
        _settings = settings;
        _urlLauncher = urlLauncher;
        _realtimeFactory = realtimeFactory;
        _activity = activity;
        _clipboard = clipboard;
        _recorder = recorder;
        _policies = policies;
        Updates = about;
    }

    /// <summary>The one About dialog of the run; the account menu opens it.</summary>
    public AboutViewModel Updates { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChatSection))]
    public partial int SelectedSectionIndex { get; set; }

    /// <summary>The conversations section is the one shown.</summary>
    public bool IsChatSection => SelectedSectionIndex == 0;

    [ObservableProperty]
    public partial ConversationViewModel? ActiveConversation { get; set; }

    [ObservableProperty]
    public partial string? DisplayName { get; private set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; private set; }

    /// <summary>Loads who is signed in; a silent restore brings no user along.</summary>
    public async Task StartAsync(UserInfo? user)
    {
        try
        {
            user ??= await _api.GetProfileAsync();
            DisplayName = user.DisplayName;
        }
        catch (Exception ex) when (ex is not SessionExpiredException)
        {
            ErrorMessage = ApiErrorText.Describe(ex).Message;
        }
    }

    /// <summary>A session warning that does not end the session.</summary>
    public void ShowWarning(string text) => ErrorMessage = text;

    public void Dispose() => ActiveConversation = null;
}
