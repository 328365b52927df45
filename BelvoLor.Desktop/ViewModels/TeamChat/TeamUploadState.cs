namespace BelvoLor.Desktop.ViewModels.TeamChat;

/// <summary>
/// Observable state of one pending team-chat upload.
/// </summary>
public enum TeamUploadState
{
  /// <summary>Queued behind another upload; nothing sent yet.</summary>
  Waiting,
  /// <summary>The attachment bytes are being sent.</summary>
  Uploading,
  /// <summary>The message exists and is being delivered.</summary>
  Ready,
  /// <summary>Send failed.</summary>
  Failed,
}
