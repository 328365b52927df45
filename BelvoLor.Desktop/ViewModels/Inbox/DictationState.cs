namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>Lifecycle of one dictation gesture.</summary>
public enum DictationState
{
  /// <summary>
  /// Idle is first, so an uninitialised state reads as Idle.
  /// </summary>
  Idle,
  Starting,
  Recording,
  Recognizing,
}
