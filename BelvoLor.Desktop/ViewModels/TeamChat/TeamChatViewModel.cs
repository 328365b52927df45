using System.Collections.ObjectModel;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Inbox;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelvoLor.Desktop.ViewModels.TeamChat;

/// <summary>
/// The team chat section: the agent's channels in groups and direct chats with their unread
/// counts, the open channel, new direct chats and groups, and the rail's unread badge.
/// </summary>
public sealed partial class TeamChatViewModel : ViewModelBase
{
    private readonly ShellContext _context;
    private readonly Action<string> _openConversation;
    private readonly Action<string?> _setActiveChannel;
    private readonly Func<bool> _isShown;
    private readonly TeamFileActions _files;
    private readonly List<TeamChannelItemViewModel> _channels = [];
    private readonly List<TeamPersonViewModel> _people = [];
    private string? _cursor;
    private bool _loaded;
    /// <summary>Unread messages of channels not loaded yet (further pages), as the server counted them.</summary>
    private int _unreadElsewhere;

    /// <param name="openConversation">Opens a customer conversation a message refers to.</param>
    /// <param name="setActiveChannel">Joins the live room of the open channel (null: none), e.g.
    /// <c>RealtimeClient.SetActiveTeamChannel</c>.</param>
    /// <param name="isShown">Whether the section is on screen; only then are channels read.</param>
    public TeamChatViewModel(ShellContext context, Action<string> openConversation, Action<string?> setActiveChannel,
        Func<bool> isShown)
    {
        _context = context;
        _openConversation = openConversation;
        _setActiveChannel = setActiveChannel;
        _isShown = isShown;
        _files = new TeamFileActions(context);
    }

    public ObservableCollection<TeamChannelItemViewModel> Groups { get; } = [];

    public ObservableCollection<TeamChannelItemViewModel> Directs { get; } = [];

    /// <summary>The team directory for a new direct chat, filtered by <see cref="PeopleSearch"/>.</summary>
    public ObservableCollection<TeamPersonViewModel> People { get; } = [];

    /// <summary>The member picker of a new group.</summary>
    public ObservableCollection<TeamMentionItemViewModel> GroupCandidates { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    public partial TeamChannelViewModel? Selected { get; private set; }

    public bool HasSelection => Selected is not null;

    public bool IsShown => _isShown();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    public partial bool HasMoreChannels { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSearch), nameof(EmptyText), nameof(EmptyHint), nameof(EmptyOpensPeoplePicker),
        nameof(EmptyActionLabel), nameof(HasEmptyAction))]
    public partial string SearchText { get; set; } = string.Empty;

    public bool HasSearch => SearchText.Trim().Length > 0;

    public bool IsEmpty => _loaded && !IsLoading && Groups.Count == 0 && Directs.Count == 0;

    public bool HasGroups => Groups.Count > 0;

    public bool HasDirects => Directs.Count > 0;

    public string EmptyText => HasSearch ? L.TeamNoMatchHint : L.TeamEmpty;

    public string EmptyHint => HasSearch ? string.Empty : CanStartChats ? L.TeamEmptyHint : L.TeamEmptyNoDirectHint;

    /// <summary>With no channels at all the empty state offers a first direct chat.</summary>
    public bool EmptyOpensPeoplePicker => !HasSearch && CanStartChats;

    public bool HasEmptyAction => HasSearch || CanStartChats;

    public string EmptyActionLabel => HasSearch ? L.InboxClearSearch : L.TeamNewDirect;

    /// <summary>A lite seat or a read-only workspace starts no chats.</summary>
    public bool CanStartChats => !_context.IsReadOnly;

    [ObservableProperty]
    public partial string PeopleSearch { get; set; } = string.Empty;

    public bool HasNoPeople => People.Count == 0;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateGroupCommand))]
    public partial string GroupName { get; set; } = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(RailTooltip), nameof(UnreadBadgeText), nameof(HasUnread))]
    public partial int? UnreadCount { get; private set; }

    public string RailTooltip => L.TeamRailToolTip(UnreadCount);

    public string UnreadBadgeText => UnreadCount is > 99 ? "99+" : UnreadCount?.ToString(L.Culture) ?? string.Empty;

    public bool HasUnread => UnreadCount is > 0;

    /// <summary>The first page of channels and the unread count of all.</summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var page = await _context.Api.GetTeamChannelsAsync();
            var unread = await _context.Api.GetTeamUnreadCountAsync();
            _channels.RemoveAll(c => page.Items.All(p => p.Id != c.Id));
            foreach (var channel in page.Items)
                Upsert(channel, atTop: false);
            _cursor = page.Cursor;
            HasMoreChannels = page.HasMore;
            _loaded = true;
            _unreadElsewhere = Math.Max(0, (unread ?? 0) - LoadedUnread());
            ApplyFilter();
            RecountUnread();
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task LoadMoreChannelsAsync()
    {
        if (_cursor is null)
            return;
        try
        {
            var page = await _context.Api.GetTeamChannelsAsync(_cursor);
            var before = LoadedUnread();
            foreach (var channel in page.Items)
                Upsert(channel, atTop: false);
            _unreadElsewhere = Math.Max(0, _unreadElsewhere - (LoadedUnread() - before));
            _cursor = page.Cursor;
            HasMoreChannels = page.HasMore;
            ApplyFilter();
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
    }

    /// <summary>The section came on screen: the list loads once, the open channel is read.</summary>
    public async Task OnShownAsync()
    {
        if (!_loaded)
            await LoadAsync();
        else if (Selected is not null)
            await Selected.MarkReadAsync();
    }

    [RelayCommand]
    private Task OpenChannelAsync(TeamChannelItemViewModel item) => SelectAsync(item);

    private async Task SelectAsync(TeamChannelItemViewModel item)
    {
        if (Selected?.Item == item)
            return;
        if (Selected is { } previous)
        {
            previous.Close();
            previous.Item.IsSelected = false;
        }

        item.IsSelected = true;
        Selected = new TeamChannelViewModel(_context, item, this, _files, _openConversation);
        _setActiveChannel(item.Id);
        await Selected.LoadAsync();
    }

    [RelayCommand]
    private void EmptyAction() => SearchText = string.Empty;

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        var query = SearchText.Trim();
        Groups.Clear();
        Directs.Clear();
        foreach (var item in _channels.Where(c => c.Matches(query)))
            (item.IsDirect ? Directs : Groups).Add(item);
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasGroups));
        OnPropertyChanged(nameof(HasDirects));
    }

    /// <summary>Loads the team directory for the people picker and the group member picker.</summary>
    [RelayCommand]
    private async Task LoadPeopleAsync()
    {
        try
        {
            await _context.TeamMembers.GetAsync();
            _people.Clear();
            _people.AddRange(_context.TeamMembers.Items.Where(m => !_context.Me.Is(m.UserId))
                .OrderBy(m => m.DisplayName, StringComparer.CurrentCultureIgnoreCase).Select(m => new TeamPersonViewModel(m)));
            GroupCandidates.Clear();
            foreach (var person in _people)
                GroupCandidates.Add(new TeamMentionItemViewModel(person.UserId, person.DisplayName));
            OnPeopleSearchChanged(PeopleSearch);
        }
        catch (Exception exception)
        {
            _context.Report(exception);
        }
    }

    partial void OnPeopleSearchChanged(string value)
    {
        People.Clear();
        foreach (var person in _people.Where(p => p.DisplayName.Contains(value.Trim(), StringComparison.CurrentCultureIgnoreCase)
                     || p.Email.Contains(value.Trim(), StringComparison.OrdinalIgnoreCase)))
            People.Add(person);
        OnPropertyChanged(nameof(HasNoPeople));
    }

    /// <summary>Opens (on first use, creates) the direct chat with the person.</summary>
    [RelayCommand]
    private async Task OpenDirectChatAsync(TeamPersonViewModel person)
    {
        try
        {
            if (await _context.Api.OpenTeamDirectChannelAsync(person.UserId) is { } channel)
                await SelectAsync(Upsert(channel, atTop: true));
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
    }

    [RelayCommand]
    private void ToggleMemberSelection(TeamMentionItemViewModel candidate) => candidate.IsSelected = !candidate.IsSelected;

    private bool CanCreateGroup() => GroupName.Trim().Length is > 0 and <= BelvoLorApi.MaxTeamChannelNameLength;

    /// <summary>Creates a group with the name and the members picked, and opens it.</summary>
    [RelayCommand(CanExecute = nameof(CanCreateGroup))]
    private async Task CreateGroupAsync()
    {
        try
        {
            var members = GroupCandidates.Where(c => c.IsSelected).Select(c => c.UserId).ToList();
            if (await _context.Api.CreateTeamChannelAsync(GroupName.Trim(), members) is not { } channel)
                return;
            GroupName = string.Empty;
            foreach (var candidate in GroupCandidates)
                candidate.IsSelected = false;
            await SelectAsync(Upsert(channel, atTop: true));
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
    }

    [RelayCommand]
    private void BeginEditMessage(TeamChatMessageViewModel message) => Selected?.BeginEdit(message);

    [RelayCommand]
    private Task DeleteMessageAsync(TeamChatMessageViewModel message) => Selected?.DeleteAsync(message) ?? Task.CompletedTask;

    /// <summary>
    /// A live team event (RealtimeEventRouter's team callback): messages and read markers of the
    /// open channel, unread counts and mute of the others, channels the agent was added to.
    /// </summary>
    public void OnTeamEvent(TeamChatEvent teamEvent)
    {
        if (!teamEvent.IsValid)
            return;
        var item = _channels.FirstOrDefault(c => c.Id == teamEvent.ChannelId);
        switch (teamEvent.Name)
        {
            case "team.message.new" or "team.message.updated" or "team.read" when Selected?.Id == teamEvent.ChannelId:
                Selected!.OnLive(teamEvent);
                break;
            case "team.message.new" when item is not null && !_context.Me.Is(teamEvent.Message!.AuthorId):
                item.ShowLast(teamEvent.Message);
                item.UnreadCount++;
                break;
            case "team.channel.updated" when item is not null:
                item.IsMuted = teamEvent.IsMuted == true;
                break;
            case "team.channel.added" when item is null && _loaded:
                _ = LoadAsync();
                break;
        }

        // The agent's own read marker, set on another device, clears that channel's count here too.
        if (teamEvent.Name == "team.read" && item is not null && _context.Me.Is(teamEvent.UserId))
            item.UnreadCount = 0;
        RecountUnread();
    }

    /// <summary>A team-message notification for a channel other than the open one, whose live room
    /// does not carry its messages: a loaded channel's row is read again, any other is counted.</summary>
    public void OnNotification(NotificationEvent notification)
    {
        if (!NotificationKinds.IsTeamMessage(notification.Kind ?? string.Empty) || notification.ChannelId is not { } channelId
            || Selected?.Id == channelId)
            return;
        if (_channels.FirstOrDefault(c => c.Id == channelId) is { } item)
            _ = RefreshChannelAsync(item);
        else
            _unreadElsewhere++;
        RecountUnread();
    }

    /// <summary>The channel's row as the server now has it: its last message and unread count.</summary>
    private async Task RefreshChannelAsync(TeamChannelItemViewModel item)
    {
        try
        {
            if (await _context.Api.GetTeamChannelAsync(item.Id) is { } channel)
                item.Update(channel);
            RecountUnread();
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
    }

    /// <summary>The rail's count: every channel that is not muted.</summary>
    internal void RecountUnread() => UnreadCount = _unreadElsewhere + LoadedUnread();

    private int LoadedUnread() => _channels.Where(c => !c.IsMuted).Sum(c => c.UnreadCount);

    private TeamChannelItemViewModel Upsert(TeamChannel channel, bool atTop)
    {
        if (_channels.FirstOrDefault(c => c.Id == channel.Id) is { } known)
        {
            known.Update(channel);
            return known;
        }

        var item = new TeamChannelItemViewModel(channel);
        _channels.Insert(atTop ? 0 : _channels.Count, item);
        ApplyFilter();
        return item;
    }

    private void Fail(Exception exception)
    {
        // "Not in your plan" locks the team chat for the whole shell.
        if (exception is ApiException { Code: ApiErrorCodes.FeatureNotAvailable })
            _context.Lock(AppAreas.TeamChat);
        _context.Report(exception);
    }
}
