using CommunityToolkit.Mvvm.ComponentModel;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>One file on its way into the conversation, as its chip above the composer shows it.</summary>
public sealed partial class UploadItemViewModel(IPickedFile file) : ViewModelBase
{
    internal IPickedFile File { get; } = file;

    /// <summary>The server's id for the file, known once the upload has started.</summary>
    internal string? FileId { get; set; }

    /// <summary>Cancels the running attempt; null while none runs.</summary>
    internal CancellationTokenSource? Cancellation { get; set; }

    public string FileName => File.Name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFailed), nameof(IsUploading), nameof(CanRetry), nameof(CanRemove),
        nameof(RemoveLabel), nameof(StatusText), nameof(AutomationName))]
    public partial UploadState State { get; set; }

    /// <summary>Percent of the bytes sent, 0 to 100.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(AutomationName))]
    public partial int Progress { get; set; }

    public bool IsFailed => State == UploadState.Failed;
    public bool IsUploading => State == UploadState.Uploading;
    public bool CanRetry => IsFailed;

    /// <summary>A file the server is already turning into a message can no longer be taken back.</summary>
    public bool CanRemove => State != UploadState.Delivering;

    public string RemoveLabel => IsFailed ? L.RemoveUpload : L.CancelUpload;

    public string StatusText => State switch
    {
        UploadState.Waiting => L.UploadWaiting,
        UploadState.Uploading => L.UploadProgress(Progress),
        UploadState.Delivering => L.UploadDelivering,
        _ => L.UploadFailed,
    };

    public string AutomationName => IsUploading ? L.UploadProgressName(FileName, Progress) : $"{FileName}: {StatusText}";
}
