namespace BelvoLor.Desktop.Views;

/// <summary>
/// The in-app shortcut vocabulary.
/// </summary>
public enum ShortcutAction
{
  /// <summary>No action.</summary>
  None = 0,
  /// <summary>
  /// Explicit numbers keep each shortcut's value stable if members are reordered.
  /// </summary>
  Reply = 1,
  Note = 2,
  AssignToMe = 3,
  Close = 4,

  /// <summary>Open the conversation search.</summary>
  Search = 5,
}
