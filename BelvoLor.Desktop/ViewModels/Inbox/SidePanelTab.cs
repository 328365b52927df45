namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// Which right-side panel tab the attached conversation shows: the
/// ticket Details or the Copilot tab.
/// </summary>
public enum SidePanelTab
{
  /// <summary>The ticket work panel.</summary>
  Details,

  /// <summary>The agent-only Copilot tab.</summary>
  Copilot,
}
