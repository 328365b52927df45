namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// Marshals work onto the UI thread.
/// </summary>
public interface IUiDispatcher
{
  /// <summary>
  /// Runs the action on the UI thread, where bound state may change.
  /// </summary>
  void Post(System.Action action);
}
