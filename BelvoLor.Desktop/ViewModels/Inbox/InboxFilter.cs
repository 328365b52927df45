namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// Which inbox queue the operator is working.
/// </summary>
public enum InboxFilter
{
  /// <summary>Active conversations: handoff plus own claims.</summary>
  Active = 0,

  /// <summary>The pending-handoff queue.</summary>
  Handoff = 1,

  /// <summary>The open-tickets queue.</summary>
  Open = 2,

  /// <summary>Archive: this operator's closed tickets.</summary>
  Closed = 3,
}
