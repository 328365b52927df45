namespace BelvoLor.Desktop.Services;

/// <summary>
/// Update policy for this build.
/// </summary>
public enum UpdateMode
{
  /// <summary>Updates download and install inside the app.</summary>
  Enabled,

  /// <summary>Demo build: only checks whether a newer demo exists.</summary>
  NotifyOnly,

  /// <summary>Dev build: no update UI at all.</summary>
  Disabled,
}
