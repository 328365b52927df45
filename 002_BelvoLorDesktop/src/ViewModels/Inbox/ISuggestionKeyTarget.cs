namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>Suggestion-list keys the reply box forwards to its owning
/// view-model.</summary>
public enum SuggestionKey
{
  /// <summary>
  /// The reply box forwards only these keys; every other key keeps its default handling.
  /// </summary>
  Up,
  Down,
  PageUp,
  PageDown,
  Accept,
  Close,
}

/// <summary>Receives the suggestion keys forwarded by the reply box.</summary>
public interface ISuggestionKeyTarget
{
  /// <summary>Consume a suggestion key. Returns true when the key was
  /// handled; false leaves the default key behavior.</summary>
  bool HandleSuggestionKey(SuggestionKey key);
}
