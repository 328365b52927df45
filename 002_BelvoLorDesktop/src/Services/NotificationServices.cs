using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.Services;

/// <summary>What live notifications run on: the UI thread they are shown on and the clock that
/// the mute and the quiet hours are judged by. The shell hands both on to its sections.</summary>
public sealed record NotificationServices(IUiDispatcher Ui, TimeProvider Time);
