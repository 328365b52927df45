using Avalonia.Threading;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.Services;

/// <summary>Posts work to Avalonia's UI thread.</summary>
public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public void Post(Action action) => Dispatcher.UIThread.Post(action);
}
