namespace BelvoLor.Desktop.Services;

/// <summary>
/// Platform hook for getting the operator's attention, implemented per OS.
/// </summary>
public interface IWindowAttention
{
  /// <summary>True when this window is the active (focused) window.</summary>
  bool IsForeground { get; }

  /// <summary>
  /// Flash the window's taskbar button / title bar without taking focus.
  /// </summary>
  void RequestAttention();

  /// <summary>
  /// Raise the window to the foreground and give it focus.
  /// </summary>
  void BringToFront();
}
