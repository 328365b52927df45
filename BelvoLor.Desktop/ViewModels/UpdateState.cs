namespace BelvoLor.Desktop.ViewModels;

/// <summary>
/// Update flow status. Idle is listed first, so an unset field reads as Idle.
/// </summary>
public enum UpdateState
{
  /// <summary>Startup, before the install context is known.</summary>
  Idle,
  /// <summary>Not running from an installed copy.</summary>
  NotInstalled,
  Checking,
  UpToDate,
  Available,
  Downloading,
  Restarting,
  /// <summary>Demo build is current.</summary>
  DemoInstalled,
  Failed,
  /// <summary>Update source rejected as untrusted.</summary>
  Untrusted,
  /// <summary>Updates are managed externally.</summary>
  Managed,
}
