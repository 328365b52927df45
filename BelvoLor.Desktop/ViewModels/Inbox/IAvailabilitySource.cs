namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// A source that reports the operator's agent-availability status.
/// </summary>
public interface IAvailabilitySource
{
  /// <summary>Fires when the status value changes.</summary>
  event System.EventHandler? StatusChanged;

  /// <summary>
  /// The current status.
  /// </summary>
  string Status { get; }
}
