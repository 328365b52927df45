using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// Conversations rail section: the rows of one inbox view (Active, Handoff, Open, Closed), only
/// the agent's own when Mine is on, narrowed by the search, paged by "load more", with the count
/// of every view. Opening a row hands its id to the shell, which shows that conversation.
/// </summary>
public sealed partial class InboxViewModel : ViewModelBase, IDisposable
{
    internal const int PageSize = 20;

    // A conversation in these states is still being worked; closed is the archive.
    private static readonly string[] OwnOpenStates = ["open", "assigned", "pending"];

    private readonly ShellContext _context;
    private readonly Action<string> _openConversation;
    private readonly PlaceholderGate _placeholders;
    private int _generation;
    private int _limit = PageSize;
    private int _total;
    private bool _loaded;
    private bool _started;
    private string? _openId;

    /// <param name="openConversation">Shows the conversation with the given id beside the list.</param>
    public InboxViewModel(ShellContext context, Action<string> openConversation)
    {
        _context = context;
        _openConversation = openConversation;
        _placeholders = new PlaceholderGate(context.Time, show => ShowPlaceholders = show);
        Filters =
        [
            new(InboxFilter.Active, L.FilterActive),
            new(InboxFilter.Handoff, L.FilterHandoff),
            new(InboxFilter.Open, L.FilterOpen),
            new(InboxFilter.Closed, L.FilterClosed),
        ];
        SelectedFilter = Filters[0];
        Items.CollectionChanged += (_, _) => NotifyListStates();
    }

    public IReadOnlyList<FilterOption> Filters { get; }

    public ObservableCollection<ConversationItemViewModel> Items { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ViewText))]
    public partial FilterOption SelectedFilter { get; set; }

    [ObservableProperty]
    public partial bool IsMine { get; set; }

    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsLoading { get; private set; }

    /// <summary>Placeholder rows while the first load takes longer than a moment.</summary>
    [ObservableProperty]
    public partial bool ShowPlaceholders { get; private set; }

    [ObservableProperty]
    public partial bool HasMore { get; private set; }

    /// <summary>The view's name and how many conversations it holds, e.g. "Handoffs · 2".</summary>
    public string ViewText => L.InboxViewText(SelectedFilter.Label, _total);

    /// <summary>A load went through and the view holds nothing.</summary>
    public bool IsEmpty => _loaded && !IsLoading && Items.Count == 0;

    /// <summary>Why the view is empty, by what narrows it most.</summary>
    public string EmptyHint => SearchText.Trim().Length > 0 ? L.InboxEmptySearchHint
        : IsMine ? L.InboxEmptyMineHint
        : L.InboxEmptyHint;

    /// <summary>The quick fix offered under the empty state; see <see cref="EmptyAction"/>.</summary>
    public string EmptyActionText => SearchText.Trim().Length > 0 ? L.InboxClearSearch
        : IsMine ? L.InboxShowAll
        : SelectedFilter.Filter == InboxFilter.Active ? L.InboxShowClosed
        : L.InboxShowActive;

    /// <summary>Unread messages over the rows shown.</summary>
    public int UnreadCount => Items.Sum(i => i.UnreadCount);

    public bool HasUnread => UnreadCount > 0;

    public string UnreadBadgeText => UnreadCount > 99 ? "99+" : UnreadCount.ToString(L.Culture);

    public string RailTooltip => L.ConversationsRailToolTip(UnreadCount);

    // Before the first load nothing is asked; that load reads the choices as they are then.
    partial void OnSelectedFilterChanged(FilterOption value) => ReloadFromStart();

    partial void OnIsMineChanged(bool value) => ReloadFromStart();

    partial void OnSearchTextChanged(string value) => ReloadFromStart();

    /// <summary>The first page of the view and the counts of all views.</summary>
    public Task LoadAsync()
    {
        _started = true;
        return LoadCoreAsync();
    }

    /// <summary>A list refresh (a conversation changed hands, a new one came in): the rows loaded
    /// so far are read again, and the counts with them.</summary>
    public Task RefreshAsync() => LoadCoreAsync();

    [RelayCommand]
    private Task LoadMoreAsync()
    {
        _limit += PageSize;
        return LoadCoreAsync();
    }

    [RelayCommand]
    private void Open(ConversationItemViewModel item)
    {
        SetOpen(item.Id);
        _openConversation(item.Id);
    }

    /// <summary>Marks the row of the conversation shown beside the list, wherever it was opened
    /// from; null when none is shown.</summary>
    public void SetOpen(string? conversationId)
    {
        _openId = conversationId;
        foreach (var item in Items)
            item.IsOpen = item.Id == conversationId;
    }

    /// <summary>The open conversation was read: its row has no unread messages left.</summary>
    public void MarkRead(string conversationId)
    {
        if (Items.FirstOrDefault(i => i.Id == conversationId) is { } item)
        {
            item.UnreadCount = 0;
            NotifyListStates();
        }
    }

    /// <summary>The quick fix under the empty state: clear the search, show everyone's, or switch
    /// between the active view and the archive.</summary>
    [RelayCommand]
    private void EmptyAction()
    {
        if (SearchText.Trim().Length > 0)
            SearchText = string.Empty;
        else if (IsMine)
            IsMine = false;
        else
            SelectedFilter = Filters[SelectedFilter.Filter == InboxFilter.Active ? (int)InboxFilter.Closed : (int)InboxFilter.Active];
    }

    /// <summary>A message of the open conversation arrived live: its row shows the words and moves
    /// to the top, where the newest activity stands.</summary>
    public void OnLiveMessage(Message message)
    {
        if (Items.FirstOrDefault(i => i.Id == message.ConversationId) is not { } item)
            return;
        item.Apply(message);
        var index = Items.IndexOf(item);
        if (index > 0)
            Items.Move(index, 0);
    }

    public void UpdateVisitorPresence(string visitorId, string status)
    {
        foreach (var item in Items.Where(i => i.VisitorId == visitorId))
            item.Presence = status;
    }

    public void Dispose() => _placeholders.Dispose();

    private void ReloadFromStart()
    {
        _limit = PageSize;
        OnPropertyChanged(nameof(EmptyHint));
        OnPropertyChanged(nameof(EmptyActionText));
        if (_started)
            _ = LoadCoreAsync();
    }

    private async Task LoadCoreAsync()
    {
        var generation = ++_generation;
        IsLoading = true;
        if (!_loaded)
            _placeholders.Begin(() => IsLoading && !_loaded);
        try
        {
            var counts = _context.Api.GetConversationCountsAsync();
            var lists = Task.WhenAll(Queries().Select(q => _context.Api.GetConversationsAsync(q)));
            await Task.WhenAll(counts, lists);
            var pages = lists.Result;
            // A newer load (another filter, a new search) has started; its rows win.
            if (generation != _generation) return;
            Merge(pages.SelectMany(p => p.Items)
                .DistinctBy(c => c.Id)
                .OrderByDescending(c => c.LastMessageAt ?? DateTimeOffset.MinValue)
                .Take(_limit)
                .ToList());
            _total = pages.Sum(p => p.Total);
            HasMore = Items.Count < _total;
            _loaded = true;
            ApplyCounts(counts.Result);
        }
        catch (Exception ex)
        {
            if (generation == _generation) _context.Report(ex);
        }
        finally
        {
            if (generation == _generation)
            {
                IsLoading = false;
                _placeholders.End();
                OnPropertyChanged(nameof(ViewText));
                NotifyListStates();
            }
        }
    }

    /// <summary>
    /// What the server is asked for the current view. Active is the handoff queue plus the agent's
    /// own conversations that are not closed: two disjoint lists. Closed is the agent's own
    /// archive. Mine narrows every view to the agent's own.
    /// </summary>
    private IEnumerable<ConversationQuery> Queries()
    {
        var search = SearchText.Trim() is { Length: > 0 } text ? text : null;
        var mine = IsMine ? _context.Me.AssignmentId : null;
        ConversationQuery Query(string[] statuses, string? assignedTo) =>
            new() { PageSize = _limit, Statuses = statuses, Search = search, AssignedTo = assignedTo };
        return SelectedFilter.Filter switch
        {
            InboxFilter.Active => [Query(["handoff"], mine), Query(OwnOpenStates, _context.Me.AssignmentId)],
            InboxFilter.Handoff => [Query(["handoff"], mine)],
            InboxFilter.Open => [Query(["open"], mine)],
            _ => [Query(["closed"], _context.Me.AssignmentId)],
        };
    }

    /// <summary>Rows already shown are updated in place, so a live preview and the open mark stay.</summary>
    private void Merge(IReadOnlyList<Conversation> conversations)
    {
        var existing = Items.ToDictionary(i => i.Id);
        var rows = conversations.Select(c =>
        {
            if (existing.TryGetValue(c.Id, out var row)) { row.Update(c); return row; }
            return new ConversationItemViewModel(c) { IsOpen = c.Id == _openId };
        }).ToList();
        Items.Clear();
        foreach (var row in rows)
            Items.Add(row);
    }

    private void ApplyCounts(ConversationCounts counts)
    {
        foreach (var option in Filters)
        {
            option.Count = option.Filter switch
            {
                InboxFilter.Active => counts.Active,
                InboxFilter.Handoff => counts.Handoff,
                InboxFilter.Open => counts.Open,
                _ => counts.Closed,
            };
        }
    }

    private void NotifyListStates()
    {
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(UnreadCount));
        OnPropertyChanged(nameof(HasUnread));
        OnPropertyChanged(nameof(UnreadBadgeText));
        OnPropertyChanged(nameof(RailTooltip));
    }
}
