using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels.Tickets;

/// <summary>
/// Tickets rail section: the tickets page by page, a search over the ones loaded, the detail of
/// the one opened, and the open/assigned counts behind the rail's tooltip and badge.
/// </summary>
public sealed partial class TicketsViewModel : ViewModelBase
{
    private readonly ShellContext _context;
    private readonly List<TicketItemViewModel> _loaded = [];
    private int _page;
    private int _total;
    private bool _hasLoaded;

    public TicketsViewModel(ShellContext context)
    {
        _context = context;
    }

    /// <summary>How many tickets one "load more" asks for.</summary>
    internal int PageSize { get; init; } = 25;

    /// <summary>The loaded tickets that match the search.</summary>
    public ObservableCollection<TicketItemViewModel> Items { get; } = [];

    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    partial void OnSearchTextChanged(string value) => Filter();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty), nameof(IsNoMatch))]
    [NotifyCanExecuteChangedFor(nameof(LoadMoreCommand))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError), nameof(IsEmpty), nameof(IsNoMatch))]
    public partial string? ErrorText { get; private set; }

    public bool HasError => ErrorText is not null;

    /// <summary>The server has more tickets than are loaded.</summary>
    public bool HasMore => _loaded.Count < _total;

    /// <summary>No ticket at all.</summary>
    public bool IsEmpty => _hasLoaded && !IsLoading && !HasError && _loaded.Count == 0;

    /// <summary>Tickets are loaded but none matches the search.</summary>
    public bool IsNoMatch => _loaded.Count > 0 && Items.Count == 0;

    public string NoMatchText => HasMore ? L.TicketsNoMatchMoreHint : L.TicketsNoMatchHint;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    public partial TicketViewModel? Selected { get; private set; }

    public bool HasSelection => Selected is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(RailTooltip), nameof(UnreadBadgeText), nameof(HasUnread))]
    public partial TicketCounts? Counts { get; private set; }

    public string RailTooltip => L.TicketsRailToolTip(Counts?.Open, Counts?.AssignedToMe);

    /// <summary>The badge counts the agent's own open tickets.</summary>
    public string UnreadBadgeText => Counts?.AssignedToMe is > 99 ? "99+" : Counts?.AssignedToMe?.ToString(L.Culture) ?? string.Empty;

    public bool HasUnread => Counts?.AssignedToMe is > 0;

    /// <summary>Section shown: the first time, load the first page.</summary>
    public Task OnShownAsync() => _hasLoaded ? Task.CompletedTask : LoadAsync();

    /// <summary>The first page again, and the counts.</summary>
    [RelayCommand]
    public Task LoadAsync() => LoadPageAsync(1);

    [RelayCommand(CanExecute = nameof(CanLoadMore))]
    private Task LoadMoreAsync() => LoadPageAsync(_page + 1);

    private bool CanLoadMore() => HasMore && !IsLoading;

    private async Task LoadPageAsync(int page)
    {
        IsLoading = true;
        try
        {
            var result = await _context.Api.GetTicketsAsync(page, PageSize);
            if (page == 1) _loaded.Clear();
            foreach (var ticket in result.Items.Where(t => _loaded.All(i => i.Id != t.Id)))
            {
                _loaded.Add(new TicketItemViewModel(ticket) { IsOpen = ticket.Id == Selected?.Id });
            }
            _page = page;
            _total = result.Total;
            _hasLoaded = true;
            ErrorText = null;
            Filter();
        }
        catch (Exception error)
        {
            _context.Observe(error);
            ErrorText = ApiErrorText.Describe(error).Message;
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(HasMore));
            LoadMoreCommand.NotifyCanExecuteChanged();
        }
        if (page == 1) await RefreshCountsAsync();
    }

    /// <summary>The idle poll of the counts behind the rail; a failure keeps the last ones.</summary>
    public async Task RefreshCountsAsync()
    {
        if (_context.IsPaused) return;
        try
        {
            Counts = await _context.Api.GetTicketCountsAsync();
        }
        catch (Exception error)
        {
            _context.Observe(error);
        }
    }

    [RelayCommand]
    private Task Open(TicketItemViewModel item)
    {
        foreach (var i in _loaded)
        {
            i.IsOpen = ReferenceEquals(i, item);
        }
        // Resolving changes the open count.
        Selected = new TicketViewModel(_context, item, RefreshCountsAsync);
        return Selected.LoadAsync();
    }

    private void Filter()
    {
        var query = SearchText.Trim();
        Items.Clear();
        foreach (var item in _loaded.Where(i => i.Matches(query)))
        {
            Items.Add(item);
        }
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IsNoMatch));
        OnPropertyChanged(nameof(NoMatchText));
    }
}
