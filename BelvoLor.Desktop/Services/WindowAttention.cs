using Avalonia.Controls;
using BelvoLor.Desktop.Localization;

namespace BelvoLor.Desktop.Services;

/// <summary>
/// Gets the agent's attention through the main window. Without a way to flash the taskbar entry
/// on every system, a request puts the count of unseen notifications into the window's title,
/// which the taskbar shows, until the window is active again.
/// </summary>
public sealed class WindowAttention : IWindowAttention
{
    private readonly Window _window;
    private readonly string? _title;
    private int _unseen;

    public WindowAttention(Window window)
    {
        _window = window;
        _title = window.Title;
        window.Activated += (_, _) =>
        {
            _unseen = 0;
            _window.Title = _title;
        };
    }

    public bool IsForeground => _window.IsActive;

    public void RequestAttention()
    {
        _unseen++;
        _window.Title = $"{_title} · {L.UnreadNotifications(_unseen)}";
    }

    public void BringToFront()
    {
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }

        _window.Activate();
    }
}
