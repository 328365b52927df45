/*
 * Wraps one chat attachment from the API for display. The constructor copies its fields once and
 * substitutes a localized name when the file name is null or empty. The derived flags come from
 * those values. The preview state (downloading flag and bytes) is the only mutable part, and it is
 * set from outside; HasPreview follows PreviewBytes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels.TeamChat;

/// <summary>
/// A file of a team chat message.
/// </summary>
public sealed partial class TeamAttachmentItemViewModel : ViewModelBase
{
    public TeamAttachmentItemViewModel(Client.Api.TeamAttachment attachment)
    {
        Id = attachment.Id;
        FileName = string.IsNullOrEmpty(attachment.FileName)
            ? L.TeamUnnamedFile
            : attachment.FileName;
        MimeType = attachment.MimeType;
        Size = attachment.Size;
    }

    public string Id { get; }

    public string FileName { get; }

    public string SafeFileName => FileTypes.SanitizeFileName(FileName);

    public string? MimeType { get; }

    public long? Size { get; }

    public string SizeText => Size is { } size ? ChatFormatting.FileSize(size) : string.Empty;

    public bool CanOpenDirectly => FileTypes.CanOpenDirectly(SafeFileName);

    /// <summary>
    /// The MIME type decides whenever it is present, and the file name is consulted only when
    /// MimeType is null, so "application/pdf" on "scan.png" is not an image.
    /// </summary>
    public bool IsImage =>
        MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true
        || MimeType is null && FileTypes.IsImage(SafeFileName);

    /// <summary>
    /// An unknown or zero size never qualifies for a preview.
    /// </summary>
    public bool CanShowPreview => IsImage && Size is > 0 and <= TeamFileActions.MaxPreviewBytes;

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPreview))]
    private byte[]? _previewBytes;

    public bool HasPreview => PreviewBytes is not null;

    public string AccessibleName => SizeText.Length > 0
        ? $"{FileName}, {SizeText}"
        : FileName;
}
