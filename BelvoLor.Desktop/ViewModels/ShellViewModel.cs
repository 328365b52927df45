/*
 * Runs one signed-in session's window. StartAsync fetches the profile when none was passed and
 * finds the membership matching the session's tenant claim. It then builds one ShellContext shared
 * by every section, the conversation cache, the sections, the event router and the realtime
 * client, and starts a one-minute timer for rail counts. Realtime callbacks and timer ticks arrive
 * off the UI thread and are posted through the UI dispatcher before they touch any state. Dispose
 * sets _disposed, which StartAsync and several posted callbacks check because they can still run
 * after the shell is torn down.
 */
using Avalonia.Controls.Notifications;
using BelvoLor.Client.Api;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Contacts;
using BelvoLor.Desktop.ViewModels.Inbox;
using BelvoLor.Desktop.ViewModels.TeamChat;
using BelvoLor.Desktop.ViewModels.Tickets;
using BelvoLor.Desktop.ViewModels.Visitors;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelvoLor.Desktop.ViewModels;

/// <summary>
/// The signed-in window: the sections on the rail, the open conversation, the account menu and the
/// banners, over one realtime connection. One is created per sign-in and disposed with it.
/// </summary>
public sealed partial class ShellViewModel : ViewModelBase, IDisposable
{
    /// <summary>How often the rail counts of hidden sections are asked for.</summary>
    private static readonly TimeSpan CountsInterval = TimeSpan.FromMinutes(1);

    private readonly BelvoLorApi _api;
    private readonly FileServices _files;
    private readonly NotificationServices _notifications;
    private readonly AuthSession _session;
    private readonly IUrlLauncher _urlLauncher;
    private readonly RealtimeClientFactory _realtimeFactory;
    private readonly IUserActivityMonitor _activity;
    private readonly IClipboardService _clipboard;
    private readonly IAudioRecorder _recorder;
    private readonly PolicySettings _policies;
    /// <summary>
    /// These stay null until StartAsync has finished the profile and tenant loads; members that use
    /// them either null-check or can only be reached after that point.
    /// </summary>
    private ShellContext? _context;
    private ConversationCache? _conversations;
    private RealtimeEventRouter? _router;
    private RealtimeClient? _realtime;
    private ITimer? _countsTimer;
    /// <summary>
    /// The address behind the banner's action button. ShowError sets it, and ShowWarning and
    /// DismissError clear it, so the button does not open a link left over from an earlier message.
    /// </summary>
    private Uri? _errorLink;
    /// <summary>The side panel as the agent last left it; the next conversation opens with it.</summary>
    private SidePanelState _sidePanel = new(false, SidePanelTab.Details);
    /// <summary>
    /// True from the moment ScheduleListRefresh posts a refresh until that posted callback starts;
    /// calls in between are dropped.
    /// </summary>
    private bool _listRefreshScheduled;
    /// <summary>
    /// Set once, by Dispose.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Only stores the dependencies and hooks the About dialog; nothing is loaded until StartAsync
    /// runs.
    /// </summary>
    public ShellViewModel(BelvoLorApi api, FileServices files, NotificationServices notifications, AuthSession session,
        IAppSettingsStore settings, IUrlLauncher urlLauncher, RealtimeClientFactory realtimeFactory,
        IUserActivityMonitor activity, IClipboardService clipboard, IAudioRecorder recorder, AboutViewModel about,
        PolicySettings policies)
    {
        _api = api;
        _files = files;
        _notifications = notifications;
        _session = session;
        _urlLauncher = urlLauncher;
        _realtimeFactory = realtimeFactory;
        _activity = activity;
        _clipboard = clipboard;
        _recorder = recorder;
        _policies = policies;
        Updates = about;
        // Removed again in Dispose, because the About view model is shared by the whole run and
        // outlives each shell.
        about.PropertyChanged += OnAboutChanged;
    }

    /// <summary>The one About dialog of the run; the account menu opens it.</summary>
    public AboutViewModel Updates { get; }

    [ObservableProperty]
    public partial AvailabilityViewModel? Availability { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Initials), nameof(AccountTooltip))]
    public partial string DisplayName { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string? Email { get; private set; }

    /// <summary>
    /// Raised through the NotifyPropertyChangedFor on DisplayName, so it follows each change of the
    /// name.
    /// </summary>
    public string Initials => ChatFormatting.Initials(DisplayName);

    /// <summary>The avatar says when an update waits in the About dialog.</summary>
    public string AccountTooltip => Updates.HasUpdateHint ? L.AboutAvatarUpdate(DisplayName) : DisplayName;

    // ---- sections ----------------------------------------------------------

    [ObservableProperty] public partial InboxViewModel? Inbox { get; private set; }
    [ObservableProperty] public partial TicketsViewModel? Tickets { get; private set; }
    [ObservableProperty] public partial TeamChatViewModel? TeamChat { get; private set; }
    [ObservableProperty] public partial ContactsViewModel? Contacts { get; private set; }
    [ObservableProperty] public partial VisitorsViewModel? Visitors { get; private set; }
    [ObservableProperty] public partial NotificationSettingsViewModel? NotificationSettings { get; private set; }

    /// <summary>The rail's order: 0 conversations, 1 tickets, 2 team, 3 contacts, 4 visitors.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConversationsSection), nameof(IsTicketsSection), nameof(IsTeamChatSection),
        nameof(IsContactsSection), nameof(IsVisitorsSection))]
    public partial int SelectedSectionIndex { get; set; }

    /// <summary>Notification settings are opened from the account menu and lie over the sections
    /// until the rail is used again.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConversationsSection), nameof(IsTicketsSection), nameof(IsTeamChatSection),
        nameof(IsContactsSection), nameof(IsVisitorsSection))]
    public partial bool IsNotificationSettingsSection { get; private set; }

    public bool IsConversationsSection => IsSection(0);
    public bool IsTicketsSection => IsSection(1);
    public bool IsTeamChatSection => IsSection(2);
    public bool IsContactsSection => IsSection(3);
    public bool IsVisitorsSection => IsSection(4);

    /// <summary>
    /// While notification settings lie over the sections, all five flags are false. Otherwise only
    /// the flag matching SelectedSectionIndex is true.
    /// </summary>
    private bool IsSection(int index) => !IsNotificationSettingsSection && SelectedSectionIndex == index;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveConversation))]
    public partial ConversationViewModel? ActiveConversation { get; private set; }

    public bool HasActiveConversation => ActiveConversation is not null;

    // ---- banners -----------------------------------------------------------

    [ObservableProperty] public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorMessage { get; private set; }

    /// <summary>
    /// An empty string counts as no error, the same as null.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorAction))]
    public partial string? ErrorActionLabel { get; private set; }

    public bool HasErrorAction => ErrorActionLabel is not null;

    /// <summary>The connection is gone and is being tried again.</summary>
    [ObservableProperty] public partial bool IsDisconnected { get; private set; }

    /// <summary>
    /// Loads who is signed in and in which workspace, builds the sections over one shell context,
    /// and starts the realtime connection. A silent restore brings no user along.
    /// </summary>
    public async Task StartAsync(UserInfo? user)
    {
        // The finally block turns this off again on success, on failure, and on the early return
        // after disposal.
        IsLoading = true;
        try
        {
            // A silent restore passes null, so the profile is fetched here instead.
            user ??= await _api.GetProfileAsync();
            DisplayName = user.DisplayName;
            Email = user.Email;
            var tenantId = _session.Claims?.TenantId;
            // With no entry for the tenant, membership is null, and ShellContext then treats the
            // agent as not holding a lite seat.
            var membership = (await _api.GetTenantsAsync()).FirstOrDefault(t => t.TenantId == tenantId);
            // The awaits above give a sign-out time to dispose this shell; returning here stops a
            // dead shell from building sections or opening a connection.
            if (_disposed)
            {
                return;
            }

            var context = new ShellContext(_api, _files, _notifications, _urlLauncher, _clipboard, _recorder,
                _policies, new OwnIdentity(user), membership);
            // Every section reports through this context, so this one subscription feeds every
            // reported failure into the banner.
            context.Reported += (_, ex) => ShowError(ex);
            _context = context;
            // The cache builds view models through CreateConversation, which relies on _context
            // being set on the line before.
            _conversations = new ConversationCache(CreateConversation);
            Availability = new AvailabilityViewModel(_api, context);
            Inbox = new InboxViewModel(context, OpenConversation);
            Tickets = new TicketsViewModel(context);
            TeamChat = new TeamChatViewModel(context, OpenConversation, id => _realtime?.SetActiveTeamChannel(id),
                () => IsTeamChatSection);
            Contacts = new ContactsViewModel(context, OpenConversation);
            Visitors = new VisitorsViewModel(context, OpenConversation, () => IsVisitorsSection);
            NotificationSettings = new NotificationSettingsViewModel(context);
            // The router gets a getter rather than a value, so events reach whichever conversation
            // is open when they arrive.
            _router = new RealtimeEventRouter(Inbox, () => ActiveConversation, ScheduleListRefresh, OnNotification,
                TeamChat.OnTeamEvent, OnVisitorPresence);

            _realtime = _realtimeFactory.Create(tenantId);
            _realtime.EventsReceived += (_, events) => _notifications.Ui.Post(() => _router?.Route(events));
            // Reconnecting, Unavailable and Maintenance show the disconnected banner; any other
            // state clears it.
            _realtime.StateChanged += (_, state) => _notifications.Ui.Post(() =>
                IsDisconnected = state is RealtimeState.Reconnecting or RealtimeState.Unavailable or RealtimeState.Maintenance);
            _realtime.Resynchronize += (_, _) => _notifications.Ui.Post(Resynchronize);
            _activity.IdleChanged += OnIdleChanged;
            // The connection starts with the current idle state; later changes come through
            // OnIdleChanged.
            _realtime.SetIdle(_activity.IsIdle);
            _realtime.Start();
            // The first tick comes one minute after start and then one each minute. The callback
            // runs on a timer thread, so it posts RefreshCounts to the UI.
            _countsTimer = _notifications.Time.CreateTimer(_ => _notifications.Ui.Post(RefreshCounts), null,
                CountsInterval, CountsInterval);

            // The loads run side by side, and WhenAll waits for all of them. If any of them
            // throws, the catch below shows that failure as the banner.
            await Task.WhenAll(Availability.LoadAsync(), Inbox.LoadAsync(), context.NotificationPreferences.LoadAsync(),
                Tickets.RefreshCountsAsync(), Visitors.RefreshCountAsync(true), TeamChat.LoadAsync());
        }
        catch (Exception ex) when (ex is not SessionExpiredException)
        {
            // Every failure except SessionExpiredException ends up here; that one leaves
            // StartAsync as a faulted task instead.
            ShowError(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The cache calls this only when it holds no view model for the id, so each handler is hooked
    /// once per cached conversation.
    /// </summary>
    private ConversationViewModel CreateConversation(string id)
    {
        // Typing goes through _realtime?, so it is dropped while there is no connection.
        var conversation = new ConversationViewModel(id, _context!, conversationId => _realtime?.NotifyTyping(conversationId));
        conversation.MarkedRead += (_, _) => Inbox?.MarkRead(id);
        conversation.ContactAreaRequested += (_, contact) =>
        {
            // Index 3 is contacts. It is selected first so the contact opens in the section that
            // is showing.
            SelectSection(3);
            _ = Contacts?.OpenContactAsync(contact);
        };
        conversation.SharedToTeam += (_, _) => _ = TeamChat?.LoadAsync();
        // The remembered panel state is what OpenConversation applies to the next conversation the
        // agent opens.
        conversation.SidePanelChanged += (_, state) => _sidePanel = state;
        return conversation;
    }

    /// <summary>Shows the conversation beside the inbox, from wherever it was asked for.</summary>
    public void OpenConversation(string conversationId)
    {
        // Requests that arrive before StartAsync has built the cache, or after it failed early,
        // are ignored.
        if (_conversations is null)
        {
            return;
        }

        // Besides switching to the inbox, this also closes notification settings.
        SelectSection(0);
        var conversation = _conversations.Get(conversationId, out var created);
        // These are applied before the view gets the conversation. For example, if the agent left
        // conversation A's panel open on a tab, opening B shows the panel open on that same tab.
        conversation.IsSidePanelOpen = _sidePanel.IsOpen;
        conversation.SidePanelTab = _sidePanel.Tab;
        ActiveConversation = conversation;
        // A conversation the cache held missed what came while it was not shown: it is fetched again.
        _ = created ? conversation.LoadAsync() : conversation.ReloadAsync();
    }

    /// <summary>
    /// Runs after each change, including the change to null in Dispose. It tells the connection and
    /// the inbox which conversation is open, or null for none.
    /// </summary>
    partial void OnActiveConversationChanged(ConversationViewModel? value)
    {
        _realtime?.SetActiveConversation(value?.Id);
        Inbox?.SetOpen(value?.Id);
    }

    /// <summary>
    /// The generated setter calls this only when the index really changes, so picking the current
    /// section again does not call OnShownAsync.
    /// </summary>
    partial void OnSelectedSectionIndexChanged(int value) => _ = ShowSectionAsync(value);

    /// <summary>
    /// Closing settings notifies all five section flags, so the rail shows the right section even
    /// when the index does not change.
    /// </summary>
    private void SelectSection(int index)
    {
        CloseNotificationSettings();
        SelectedSectionIndex = index;
    }

    /// <summary>A section loads when it is first shown, and catches up each time after.</summary>
    private Task ShowSectionAsync(int index) => index switch
    {
        1 => Tickets?.OnShownAsync() ?? Task.CompletedTask,
        2 => TeamChat?.OnShownAsync() ?? Task.CompletedTask,
        3 => Contacts?.OnShownAsync() ?? Task.CompletedTask,
        4 => Visitors?.OnShownAsync() ?? Task.CompletedTask,
        _ => Task.CompletedTask,
    };

    [RelayCommand]
    private void OpenNotificationSettings()
    {
        // The index is left alone, so closing the settings returns to the section that was beneath
        // them.
        IsNotificationSettingsSection = true;
        _ = NotificationSettings?.OnShownAsync();
    }

    /// <summary>The rail closes the notification settings.</summary>
    public void CloseNotificationSettings() => IsNotificationSettingsSection = false;

    [RelayCommand]
    private void SignOut() => _session.SignOut();

    [RelayCommand]
    private void Reconnect() => _realtime?.ReconnectNow();

    // ---- errors ------------------------------------------------------------

    private void ShowError(Exception exception)
    {
        // A label is set only when there is a link, so HasErrorAction hides the button for
        // messages without one.
        var error = ApiErrorText.Describe(exception);
        ErrorMessage = error.Message;
        _errorLink = error.Link;
        ErrorActionLabel = error.Link is null ? null : error.LinkText;
    }

    /// <summary>A session warning that does not end the session.</summary>
    public void ShowWarning(string text)
    {
        // A warning replaces any error currently shown, along with its link and button.
        ErrorMessage = text;
        _errorLink = null;
        ErrorActionLabel = null;
    }

    [RelayCommand]
    private void ErrorAction()
    {
        if (_errorLink is not null)
        {
            _urlLauncher.Open(_errorLink);
        }
    }

    [RelayCommand]
    private void DismissError()
    {
        ErrorMessage = null;
        ErrorActionLabel = null;
        _errorLink = null;
    }

    // ---- live events -------------------------------------------------------

    /// <summary>A burst of events that change the list (a handoff, an assignment) reloads it once.</summary>
    private void ScheduleListRefresh()
    {
        // For example, three handoff events in one batch call this three times: the first call
        // posts one refresh, and the other two return here.
        if (_listRefreshScheduled || Inbox is null)
        {
            return;
        }

        _listRefreshScheduled = true;
        _notifications.Ui.Post(async () =>
        {
            // The flag is cleared before the await, so events that arrive during the refresh
            // schedule another one instead of being lost.
            _listRefreshScheduled = false;
            if (!_disposed)
            {
                await Inbox.RefreshAsync();
            }
        });
    }

    private void OnVisitorPresence(VisitorPresenceEvent presence)
    {
        // Presence changes feed both the visitors list and the contacts section.
        Visitors?.OnPresence(presence);
        Contacts?.OnPresence(presence);
    }

    /// <summary>
    /// A notification reaches the agent as a toast in the window, unless it is switched off for
    /// its kind or notifications are muted; an urgent one also asks for the window's attention
    /// while another window is in front.
    /// </summary>
    private void OnNotification(NotificationEvent notification)
    {
        // Team chat receives every notification, before the mute and per-kind checks.
        TeamChat?.OnNotification(notification);
        var kind = notification.Kind ?? string.Empty;
        var preferences = _context?.NotificationPreferences;
        // Preferences are null until StartAsync builds the context. Only an explicit false from
        // loaded preferences suppresses a kind; while Current is null, the toast still shows.
        if (preferences is null || preferences.IsMuted || preferences.Current?.InApp(kind) == false)
        {
            return;
        }

        // A policy that is not set counts as allowing message text.
        var showText = _policies.AllowMessageTextInNotifications ?? true;
        var toast = new Notification(
            NotificationTexts.Title(kind, notification.Title ?? string.Empty, notification.IsMention),
            NotificationTexts.ToastBody(kind, notification.Body ?? string.Empty, showText, notification.IsMention),
            NotificationType.Information,
            onClick: () =>
            {
                // The window comes forward first. With neither a conversation nor a channel on the
                // notification, that is all the click does.
                _notifications.Attention?.BringToFront();
                if (notification.ConversationId is { } conversationId)
                {
                    OpenConversation(conversationId);
                }
                else if (notification.ChannelId is not null)
                {
                    SelectSection(2);
                }
            });
        // The toast service and the attention service are optional; without them, nothing is shown
        // and no attention is requested.
        _notifications.Toasts?.Show(toast);
        // Attention is requested only for a high-priority kind while the window is not in front.
        if (NotificationKinds.IsHighPriority(kind) && _notifications.Attention is { IsForeground: false } attention)
        {
            attention.RequestAttention();
        }
    }

    /// <summary>After the connection was gone, what may have been missed is read again.</summary>
    private void Resynchronize()
    {
        // A posted resynchronize can run after Dispose.
        if (_disposed)
        {
            return;
        }

        // Each reload is fire-and-forget, and none of them waits for another.
        _ = Inbox?.RefreshAsync();
        _ = Visitors?.ResynchronizeAsync();
        _ = TeamChat?.LoadAsync();
        _ = ActiveConversation?.ReloadAsync();
    }

    private void RefreshCounts()
    {
        if (_disposed)
        {
            return;
        }

        _ = Tickets?.RefreshCountsAsync();
        // Without an attention service, the window counts as being in front.
        _ = Visitors?.RefreshCountAsync(_notifications.Attention?.IsForeground ?? true);
    }

    /// <summary>
    /// Reads the monitor's current state rather than anything carried by the event.
    /// </summary>
    private void OnIdleChanged(object? sender, EventArgs e) => _realtime?.SetIdle(_activity.IsIdle);

    private void OnAboutChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the update hint changes the tooltip; other About changes are ignored.
        if (e.PropertyName == nameof(AboutViewModel.HasUpdateHint))
        {
            OnPropertyChanged(nameof(AccountTooltip));
        }
    }

    /// <summary>Stops the realtime connection and lets go of every section.</summary>
    public void Dispose()
    {
        // A second call to Dispose returns here.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Handlers on objects that outlive this shell are removed first, so they can no longer
        // call into it.
        Updates.PropertyChanged -= OnAboutChanged;
        _activity.IdleChanged -= OnIdleChanged;
        _countsTimer?.Dispose();
        _realtime?.Stop();
        // Dispose does not wait for the connection to finish closing.
        _ = _realtime?.DisposeAsync().AsTask();
        // This runs OnActiveConversationChanged, which tells the connection and the inbox that
        // nothing is open before the cache and the sections are released.
        ActiveConversation = null;
        _conversations?.Clear();
        Inbox?.Dispose();
        Visitors?.Dispose();
        // Of the context's stores, only the notification preferences are disposed here.
        _context?.NotificationPreferences.Dispose();
    }
}
