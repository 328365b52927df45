using Avalonia.Controls.Notifications;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.Services;

/// <summary>What live notifications run on: the UI thread they are shown on and the clock that
/// the mute and the quiet hours are judged by, which the shell hands on to its sections; and
/// where a notification reaches the agent: a toast in the window, and the window's attention.</summary>
public sealed record NotificationServices(IUiDispatcher Ui, TimeProvider Time, INotificationManager? Toasts = null,
    IWindowAttention? Attention = null);
