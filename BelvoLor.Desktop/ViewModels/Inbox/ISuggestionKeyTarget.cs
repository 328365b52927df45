namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>Suggestion-list keys the reply box and the team composer forward to their owning
/// view-model.</summary>
public enum SuggestionKey
{
  /// <summary>
  /// The composers forward only these keys; every other key keeps its default handling.
  /// </summary>
  Up,
  Down,
  PageUp,
  PageDown,
  Accept,
  Close,
}

/// <summary>Receives the suggestion keys forwarded by the reply box or the team composer.</summary>
public interface ISuggestionKeyTarget
{
  /// <summary>Consume a suggestion key. Returns true when the key was
  /// handled; false leaves the default key behavior.</summary>
  bool HandleSuggestionKey(SuggestionKey key);
}
