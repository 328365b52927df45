namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// State of one pending attachment upload.
/// </summary>
public enum UploadState
{
  /// <summary>Queued behind another upload.</summary>
  Waiting,
  /// <summary>The attachment bytes are being sent.</summary>
  Uploading,
  /// <summary>Uploaded; still being delivered.</summary>
  Delivering,
  /// <summary>Upload failed.</summary>
  Failed,
}
