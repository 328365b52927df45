namespace BelvoLor.Desktop.ViewModels;

// Debounces the "Select a conversation to start chatting." placeholder: the hint only appears once the grace period
// has passed and it is still wanted; End hides it and cancels any pending show.
public sealed class PlaceholderGate : IDisposable
{
    public static readonly TimeSpan Delay = TimeSpan.FromSeconds(1);

    private readonly TimeProvider _time;
    private readonly Action<bool> _show;
    private CancellationTokenSource? _pending;
    private bool _disposed;

    public PlaceholderGate(TimeProvider time, Action<bool> show)
    {
        _time = time;
        _show = show;
    }

    // A watch is starting: schedule the placeholder to appear after the grace period unless still wanted is false
    // then, or End cancels it first. Restarting cancels the previous schedule.
    public void Begin(Func<bool> stillWanted)
    {
        if (_disposed)
            return;

        // Cancelling the earlier token makes its pending delay throw and return, so only the
        // latest Begin can show the hint.
        _pending?.Cancel();
        _pending = new CancellationTokenSource();
        // Fire-and-forget: cancellation is caught inside, so the discarded task does not fault.
        _ = ShowLaterAsync(stillWanted, _pending.Token);
    }

    public void End()
    {
        _pending?.Cancel();
        _pending = null;
        // After Dispose the callback is never invoked, even though End still clears any pending
        // show.
        if (!_disposed)
            _show(false);
    }

    public void Dispose()
    {
        _disposed = true;
        _pending?.Cancel();
        _pending = null;
    }

    private async Task ShowLaterAsync(Func<bool> stillWanted, CancellationToken cancel)
    {
        try
        {
            await Task.Delay(Delay, _time, cancel);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Checked again after the delay because End or Dispose may run after the delay completes;
        // stillWanted is asked only now, one second after Begin.
        if (!cancel.IsCancellationRequested && !_disposed && stillWanted())
            _show(true);
    }
}
