/*
 * Keeps a list of live website visitors, newest first, and opens one at a time into a detail view.
 * The list reloads every 30 seconds while shown, on tab switch or reconnect, and when an unlisted
 * visitor comes online. Each LoadAsync call takes a generation number so only the latest call
 * applies its result or error. Merge then updates the existing Items in place. Presence events
 * update matching items at once and are stored with their arrival time, so a snapshot requested
 * before they arrived cannot overwrite them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.ViewModels.Visitors;

/// <summary>
/// Visitors rail section: live-visitor snapshot in recency order → detail view.<br/>
/// Live presence received after a load started overrides the snapshot's status.
/// </summary>
public sealed partial class VisitorsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Serves as the timer period, the staleness limit in OnShownAsync, and the minimum gap between
    /// reloads triggered by an unlisted visitor coming online.
    /// </summary>
    internal static readonly TimeSpan ListInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A full load also sets LiveCount, so a count request within 60 seconds of a load would add
    /// nothing.
    /// </summary>
    private static readonly TimeSpan CountFreshness = TimeSpan.FromSeconds(60);

    private readonly ShellContext _context;
    private readonly Action<string> _openConversation;
    private readonly Func<bool> _isShown;
    private readonly ITimer _timer;
    private readonly PlaceholderGate _placeholders;
    private readonly VisitorPermissions _permissions = new();
    /// <summary>
    /// Keyed by visitor id and stamped with arrival time so Merge can tell whether the event is
    /// newer than the start of the load.
    /// </summary>
    private readonly Dictionary<string, (string Status, DateTimeOffset ReceivedAt)> _presence = new(StringComparer.Ordinal);
    private DateTimeOffset? _loadedAt;
    /// <summary>
    /// Raised by each load; a load whose number no longer matches drops its result, error and final
    /// state updates.
    /// </summary>
    private int _generation;
    private bool _disposed;
    /// <summary>
    /// MinValue lets the first unlisted online visitor trigger a reload straight away.
    /// </summary>
    private DateTimeOffset _lastUnknownOnlineReload = DateTimeOffset.MinValue;

    public ObservableCollection<VisitorItemViewModel> Items { get; } = [];

    public VisitorsViewModel(ShellContext context, Action<string> openConversation, Func<bool> isShown)
    {
        _context = context;
        _openConversation = openConversation;
        _isShown = isShown;
        _placeholders = new PlaceholderGate(context.Time, show => ShowPlaceholders = show);
        // The callback is posted to the UI context because OnTimer reads state and starts loads
        // that change Items.
        _timer = context.Time.CreateTimer(_ => context.Ui.Post(OnTimer), null, ListInterval, ListInterval);
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    public partial VisitorViewModel? Selected { get; private set; }

    public bool HasSelection => Selected is not null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError), nameof(IsEmpty))]
    public partial string? ErrorText { get; private set; }

    public bool HasError => ErrorText is not null;

    /// <summary>A load went through and nobody is on the website.</summary>
    public bool IsEmpty => !IsLoading && !HasError && _loadedAt is not null && Items.Count == 0;

    [ObservableProperty]
    public partial string? AsOfText { get; private set; }

    [ObservableProperty]
    public partial bool ShowPlaceholders { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUnread), nameof(UnreadBadgeText), nameof(RailTooltip))]
    public partial int? LiveCount { get; private set; }

    public bool HasUnread => LiveCount is > 0;

    /// <summary>
    /// For example, 150 gives "99+", 7 gives "7", and null gives an empty string.
    /// </summary>
    public string UnreadBadgeText => LiveCount is > 99 ? "99+" : LiveCount?.ToString(L.Culture) ?? string.Empty;

    public string RailTooltip => L.VisitorsRailToolTip(LiveCount);

    /// <summary>Tab switch / window reactivation: reload if stale.</summary>
    public Task OnShownAsync()
        => !_disposed && _isShown() && (_loadedAt is not { } loaded || _context.Time.GetUtcNow() - loaded >= ListInterval)
            && !_context.IsPaused
            ? LoadAsync()
            : Task.CompletedTask;

    /// <summary>Reconnect: resynchronise the list when shown.</summary>
    public Task ResynchronizeAsync() => _isShown() && !_context.IsPaused ? LoadAsync() : Task.CompletedTask;

    public async Task RefreshCountAsync(bool appActive)
    {
        // For example, with a list loaded 40 seconds ago the call returns early; at 60 seconds or
        // later it fetches the count.
        if (_disposed || !appActive || _context.IsPaused
            || _loadedAt is { } loaded && _context.Time.GetUtcNow() - loaded < CountFreshness)
        {
            return;
        }
        try
        {
            var count = await _context.Api.GetLiveVisitorCountAsync();
            if (!_disposed) LiveCount = count;
        }
        catch (Exception ex)
        {
            _context.Observe(ex);
            // Null hides the badge, because HasUnread needs a positive count.
            if (!_disposed) LiveCount = null;
        }
    }

    public void OnPresence(VisitorPresenceEvent presence)
    {
        if (_disposed) return;
        // The event is stored even when no item matches, so a later Merge can still apply it.
        _presence[presence.VisitorId] = (presence.Status, _context.Time.GetUtcNow());
        var matches = Items.Where(i => i.VisitorId == presence.VisitorId).ToList();
        foreach (var item in matches)
        {
            item.ApplyPresence(presence.Status);
        }
        var now = _context.Time.GetUtcNow();
        // Once per ListInterval at most, an online event for a visitor not in the list triggers a
        // reload to pick up the new session.
        if (matches.Count == 0 && presence.Status == "online" && _isShown()
            && !_context.IsPaused && now - _lastUnknownOnlineReload >= ListInterval)
        {
            _lastUnknownOnlineReload = now;
            _ = LoadAsync();
        }
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (_disposed) return;
        var generation = ++_generation;
        // Taken before the request, so presence events that arrive while it is in flight win over
        // the snapshot's status.
        var startedAt = _context.Time.GetUtcNow();
        IsLoading = true;
        if (_loadedAt is null)
        {
            // Placeholders appear only before the first successful load. The predicate lets the
            // gate drop them once loading ends or data exists.
            _placeholders.Begin(() => IsLoading && _loadedAt is null);
        }
        try
        {
            var snapshot = await _context.Api.GetLiveVisitorsAsync();
            // A newer load or Dispose has taken over, so this result is discarded.
            if (generation != _generation || _disposed) return;
            Merge(snapshot.Entries, startedAt);
            // If the server omits Count, the number of entries is used instead.
            LiveCount = snapshot.Count ?? snapshot.Entries.Count;
            _loadedAt = _context.Time.GetUtcNow();
            ErrorText = null;
            AsOfText = null;
        }
        catch (Exception ex)
        {
            if (generation != _generation || _disposed) return;
            _context.Observe(ex);
            ErrorText = ApiErrorText.Describe(ex).Message;
            // The previous items stay visible, and the time of the last successful load is shown
            // next to the error.
            AsOfText = _loadedAt is { } t ? L.VisitorsAsOf(t.ToLocalTime().ToString("t", L.Culture)) : null;
        }
        finally
        {
            if (generation == _generation && !_disposed)
            {
                IsLoading = false;
                _placeholders.End();
                // IsEmpty depends on both IsLoading and _loadedAt; _loadedAt is not bound so
                // its change does not notify — re-evaluate here.
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    [RelayCommand]
    private void Open(VisitorItemViewModel item)
    {
        // Clicking the visitor that is already open does nothing, which keeps the detail view from
        // being rebuilt.
        if (_disposed || item.SessionId == Selected?.SessionId) return;
        Selected?.Close();
        var visitor = new VisitorViewModel(item, _context, _openConversation);
        visitor.UsePermissions(_permissions);
        // When the detail view reports Started, the list reloads so the new state appears.
        visitor.Started += (_, _) => _ = LoadAsync();
        Selected = visitor;
        foreach (var i in Items)
        {
            i.IsOpen = ReferenceEquals(i, item);
        }
        _ = visitor.ActivateAsync();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Dispose();
        _placeholders.Dispose();
        Selected?.Close();
    }

    private void OnTimer()
    {
        // The timer skips a tick while a load is running, so it does not supersede and discard
        // that in-flight load.
        if (!_disposed && _isShown() && !_context.IsPaused && !IsLoading)
        {
            _ = LoadAsync();
        }
    }

    private void Merge(IReadOnlyList<LiveVisitorEntry> entries, DateTimeOffset loadStartedAt)
    {
        var existing = Items.ToDictionary(i => i.SessionId, StringComparer.Ordinal);
        // Entries without StartedAt sort last, since MinValue stands in for them.
        var ordered = entries.OrderByDescending(e => e.StartedAt ?? DateTimeOffset.MinValue).ToList();
        // Departed sessions are removed first, so the positions used for later moves and inserts
        // line up with the ordered list.
        foreach (var removed in Items.Where(i => ordered.All(e => e.SessionId != i.SessionId)).ToList())
        {
            Items.Remove(removed);
        }
        for (int i = 0; i < ordered.Count; i++)
        {
            var entry = ordered[i];
            // For example, a snapshot says "away" but an "online" event arrived after the load
            // started: the item shows "online". An event from before the load start is ignored.
            var presence = entry.Visitor?.Id is { } visitorId && _presence.TryGetValue(visitorId, out var live) && live.ReceivedAt >= loadStartedAt
                ? live.Status : entry.PresenceStatus;
            if (existing.TryGetValue(entry.SessionId, out var item))
            {
                item.Update(entry, presence);
                var oldIndex = Items.IndexOf(item);
                // Moving keeps the same item instance, so its binding and IsOpen state survive a
                // reorder.
                if (oldIndex != i) Items.Move(oldIndex, i);
            }
            else
            {
                item = new VisitorItemViewModel(entry);
                item.Update(entry, presence);
                Items.Insert(i, item);
            }
        }
        if (Selected is { } open)
        {
            // The open detail view stays visible but is flagged once its session drops out of the
            // snapshot.
            open.HasLeft = Items.All(i => i.SessionId != open.SessionId);
            foreach (var item in Items) item.IsOpen = item.SessionId == open.SessionId;
        }
    }
}
