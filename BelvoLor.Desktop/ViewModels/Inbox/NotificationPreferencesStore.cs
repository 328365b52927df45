using BelvoLor.Client.Api;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>The signed-in account's notification preferences and its saves: sequential, queued
/// changes against the newest copy the server has; a change the server did not apply is
/// reported instead of shown as saved.</summary>
public sealed class NotificationPreferencesStore : IDisposable
{
    /// <summary>
    /// Ten seconds between silent reloads; a forced load ignores the gap.
    /// </summary>
    private static readonly TimeSpan ReloadGap = TimeSpan.FromSeconds(10);

    private readonly ShellContext _context;
    /// <summary>
    /// Changes not yet confirmed by a reload, oldest first; Current folds them over _server in this
    /// order, so a later change of the same setting wins.
    /// </summary>
    private readonly List<NotificationPreferenceChange> _pending = new();
    private readonly CancellationTokenSource _lifetime = new();
    private NotificationPreferences? _server;
    private Task? _saving;
    private Task? _loading;
    private DateTimeOffset? _lastLoad;
    private ITimer? _expiry;
    private bool _disposed;

    public NotificationPreferencesStore(ShellContext context) => _context = context;

    /// <summary>Raised on the UI thread when the observed state changed.</summary>
    public event EventHandler? Changed;

    /// <summary>The observed settings: the server's copy with the queued changes applied.
    /// Null until the first load.</summary>
    public NotificationPreferences? Current =>
        _server is null ? null : _pending.Aggregate(_server, (p, c) => p.With(c));

    public bool IsLoaded => _server != null;

    public bool IsSaving => _saving is { IsCompleted: false };

    /// <summary>The last load's or save's failure; a reported reload clears it.</summary>
    public string? Error { get; private set; }

    /// <summary>True while the account has muted notifications and the mute has not expired.</summary>
    public bool IsMuted => Current?.IsMuted(_context.Time.GetUtcNow()) == true;

    /// <summary>When the mute wears off, or null when unmuted or muted indefinitely.</summary>
    public DateTimeOffset? MutedUntil => IsMuted ? Current!.MutedUntil : null;

    /// <summary>The sound setting: the stored value once loaded, with the last queued change on
    /// top; an unloaded store answers with the local fallback the surface kept.</summary>
    public bool SoundEnabled(bool localFallback) =>
        Current?.SoundEnabled
        ?? _pending.OfType<SetSound>().LastOrDefault()?.Enabled
        ?? localFallback;

    /// <summary>Loads the settings from the server. A silent refresh is coalesced and
    /// rate-limited; a load that returns nothing keeps the copy it has.</summary>
    public Task LoadAsync(bool force = false)
    {
        var now = _context.Time.GetUtcNow();
        // A load already running is returned rather than started again, even when forced, so
        // callers share one request.
        if (_disposed || _loading is { IsCompleted: false })
            return _loading ?? Task.CompletedTask;
        // A silent refresh is skipped while paused or within the gap; for example a refresh at
        // 12:00:05 after a load at 12:00:00 does nothing.
        if (!force && (_context.IsPaused || _lastLoad is { } last && now - last < ReloadGap))
            return Task.CompletedTask;
        // Stamped before the request starts, so a failing load still counts toward the gap.
        _lastLoad = now;
        return _loading = LoadCoreAsync(force);
    }

    /// <summary>Queues a change and runs the save loop: one at a time, each against the fresh
    /// copy, reloading whatever the server recorded afterwards.</summary>
    public Task SaveAsync(NotificationPreferenceChange change)
    {
        if (_disposed)
            return Task.CompletedTask;
        // Queued before the loop check, so a running loop picks the change up on its next pass
        // instead of a second loop starting.
        _pending.Add(change);
        Raise();
        // Only one save loop runs at a time; callers joining a running loop get its task, which
        // completes only after every queued change is handled.
        return _saving is { IsCompleted: false } running ? running : _saving = SaveLoopAsync();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Cancels any request in flight; the catch filters below then end quietly instead of
        // reporting.
        _lifetime.Cancel();
        _expiry?.Dispose();
        _pending.Clear();
    }

    private async Task LoadCoreAsync(bool report)
    {
        try
        {
            var loaded = await _context.Api.GetNotificationPreferencesAsync(_lifetime.Token);
            if (_disposed)
                return;
            // An empty answer keeps the previous copy instead of dropping to unloaded.
            _server = loaded ?? _server;
            if (report)
                Error = loaded is null ? L.PreferencesUnreadable : null;
        }
        catch (Exception exception) when (!_disposed)
        {
            _context.Observe(exception);
            // An expired session is observed but not shown as a settings error.
            if (report && exception is not SessionExpiredException)
                Error = ApiErrorText.Describe(exception).Message;
        }
        catch (Exception) { return; }
        Raise();
    }

    /// <summary>Saves the queued changes one batch at a time, each against the server's fresh
    /// copy, and ends every batch with the server's own reading; a change missing from it is
    /// reported as not applied. The batch leaves the queue only after its save and the reload
    /// behind it, so observers keep seeing the value being written instead of flickering back
    /// to the old one.</summary>
    private async Task SaveLoopAsync()
    {
        while (_pending.Count > 0 && !_disposed)
        {
            // Changes queued while this batch is in flight are not part of it; they stay behind it
            // in the queue for the next pass.
            var batch = _pending.ToList();
            try
            {
                // Each batch is applied to a freshly read copy, so changes made elsewhere since
                // the last load are not overwritten with stale values.
                var fresh = await _context.Api.GetNotificationPreferencesAsync(_lifetime.Token);
                if (_disposed)
                    break;
                if (fresh is null)
                    throw new InvalidOperationException("unreadable preferences");
                await _context.Api.SaveNotificationPreferencesAsync(batch.Aggregate(fresh, (p, c) => p.With(c)),
                    _lifetime.Token);
                if (_disposed)
                    break;
                var reloaded = await _context.Api.GetNotificationPreferencesAsync(_lifetime.Token);
                if (_disposed)
                    break;
                // Removed by count, not cleared, since changes added during the awaits sit after
                // the batch.
                _pending.RemoveRange(0, batch.Count);
                // If the reload comes back empty, the copy the batch was written against stands
                // in.
                _server = reloaded ?? fresh;
                // Any change not visible in the reload marks the whole batch as not applied.
                Error = reloaded is not null && batch.All(c => c.IsIn(reloaded)) ? null : L.PreferencesNotApplied;
            }
            catch (Exception) when (_disposed)
            {
                break;
            }
            catch (Exception exception)
            {
                // A failure drops every queued change, including ones queued after this batch, and
                // the reload below shows the server's actual state.
                _pending.Clear();
                _context.Observe(exception);
                Error = exception switch
                {
                    SessionExpiredException => null,
                    InvalidOperationException => L.PreferencesUnreadable,
                    ApiException { Code: ApiErrorCodes.ValidationError } => L.PreferencesRejected,
                    ApiException { Code: ApiErrorCodes.UpdateFailed } => L.PreferencesSaveFailed,
                    ApiException { StatusCode: System.Net.HttpStatusCode.TooManyRequests } => L.PreferencesRateLimited,
                    _ => ApiErrorText.Describe(exception).Message,
                };
                Raise();
                // Not reported, so the save error set above is kept. Changes queued during this
                // reload are saved on the next pass.
                await LoadCoreAsync(report: false);
                continue;
            }
            Raise();
        }
    }

    /// <summary>Observers re-read <see cref="Current"/>; the expiry timer refreshes the mute when
    /// it wears off while the desktop is open.</summary>
    private void Raise()
    {
        if (_disposed)
            return;
        ScheduleExpiry();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Arms the timer for when the current mute wears off; it only re-reports the state
    /// the surfaces read, so the next raise re-arms the following change.</summary>
    private void ScheduleExpiry()
    {
        // Re-armed on every raise so the timer always tracks the current mute end.
        _expiry?.Dispose();
        _expiry = null;
        if (MutedUntil is not { } until)
            return;
        // Fifty milliseconds past the end so the mute has surely expired when IsMuted is read
        // again.
        var delay = until - _context.Time.GetUtcNow() + TimeSpan.FromMilliseconds(50);
        // The timer fires off the UI thread; Raise is posted back so Changed keeps its UI-thread
        // promise.
        _expiry = _context.Time.CreateTimer(_ => _context.Ui.Post(Raise), null, delay, Timeout.InfiniteTimeSpan);
    }
}
