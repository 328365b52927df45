namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// Classification of a conversation message for rendering.
/// </summary>
public enum MessageKind
{
  /// <summary>Visitor prompt.</summary>
  Visitor = 0,

  /// <summary>This operator's own reply.</summary>
  OwnAgent = 1,

  /// <summary>Another agent's message, rendered distinctly.</summary>
  OtherAgent = 2,

  /// <summary>Bot answer.</summary>
  Bot = 3,

  /// <summary>System notice.</summary>
  System = 4,

  /// <summary>Bot handoff reason, rendered as a muted inline pill.</summary>
  HandoffReason = 5,

  /// <summary>An agent-only private note.</summary>
  Note = 6,

  /// <summary>A file attachment.</summary>
  File = 7,
}
