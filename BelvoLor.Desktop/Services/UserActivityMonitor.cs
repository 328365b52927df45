using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace BelvoLor.Desktop.Services;

/// <summary>Whether the agent is at the keyboard; the shell passes it on to the realtime
/// connection as the agent's idle state.</summary>
public interface IUserActivityMonitor
{
    bool IsIdle { get; }

    /// <summary>Raised on the UI thread when <see cref="IsIdle"/> flips.</summary>
    event EventHandler IdleChanged;
}

/// <summary>
/// Watches the window's keyboard and pointer input: no input for <see cref="IdleAfter"/> makes
/// the agent idle, the next input makes them active again.
/// </summary>
public sealed class InputActivityMonitor : IUserActivityMonitor, IDisposable
{
    public static readonly TimeSpan IdleAfter = TimeSpan.FromMinutes(5);

    private readonly TopLevel _window;
    private readonly TimeProvider _time;
    private readonly DispatcherTimer _timer;
    private long _lastInput;

    public InputActivityMonitor(TopLevel window, TimeProvider time)
    {
        _window = window;
        _time = time;
        _lastInput = time.GetTimestamp();
        // Tunnel with handled events too, so input that a control consumes still counts.
        window.AddHandler(InputElement.KeyDownEvent, OnInput, RoutingStrategies.Tunnel, handledEventsToo: true);
        window.AddHandler(InputElement.PointerMovedEvent, OnInput, RoutingStrategies.Tunnel, handledEventsToo: true);
        window.AddHandler(InputElement.PointerPressedEvent, OnInput, RoutingStrategies.Tunnel, handledEventsToo: true);
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _timer.Tick += (_, _) => SetIdle(_time.GetElapsedTime(_lastInput) >= IdleAfter);
        _timer.Start();
    }

    public bool IsIdle { get; private set; }

    public event EventHandler? IdleChanged;

    public void Dispose()
    {
        _timer.Stop();
        _window.RemoveHandler(InputElement.KeyDownEvent, OnInput);
        _window.RemoveHandler(InputElement.PointerMovedEvent, OnInput);
        _window.RemoveHandler(InputElement.PointerPressedEvent, OnInput);
    }

    private void OnInput(object? sender, RoutedEventArgs e)
    {
        _lastInput = _time.GetTimestamp();
        SetIdle(false);
    }

    private void SetIdle(bool idle)
    {
        if (IsIdle == idle) return;
        IsIdle = idle;
        IdleChanged?.Invoke(this, EventArgs.Empty);
    }
}
