namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// Which composer the attached conversation is showing: the
/// visitor reply box or the agent-only note box.
/// </summary>
public enum ComposerMode
{
  /// <summary>Visitor-visible reply.</summary>
  Reply,

  /// <summary>Agent-only note.</summary>
  Note,
}
