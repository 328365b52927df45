using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelvoLor.Desktop.ViewModels.TeamChat;

/// <summary>One file on its way into the team channel, as its chip above the composer shows it:
/// its bytes go up, then a message carries it into the channel.</summary>
public sealed partial class TeamUploadItemViewModel(IPickedFile file) : ViewModelBase
{
    internal IPickedFile File { get; } = file;

    /// <summary>The server's id for the file, known once the upload has started.</summary>
    internal string? FileId { get; set; }

    /// <summary>Cancels the running upload; null while none runs.</summary>
    internal CancellationTokenSource? Cancellation { get; set; }

    public string FileName => File.Name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFailed), nameof(IsUploading), nameof(CanRetry), nameof(RemoveLabel),
        nameof(StatusText), nameof(AutomationName))]
    public partial TeamUploadState State { get; set; }

    /// <summary>Percent of the bytes sent, 0 to 100.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(AutomationName))]
    public partial int Progress { get; set; }

    public bool IsFailed => State == TeamUploadState.Failed;
    public bool IsUploading => State == TeamUploadState.Uploading;
    public bool CanRetry => IsFailed;

    public string RemoveLabel => IsFailed ? L.RemoveUpload : L.CancelUpload;

    public string StatusText => State switch
    {
        TeamUploadState.Waiting => L.UploadWaiting,
        TeamUploadState.Uploading => L.UploadProgress(Progress),
        TeamUploadState.Ready => L.TeamUploadReady,
        _ => L.UploadFailed,
    };

    public string AutomationName => IsUploading ? L.UploadProgressName(FileName, Progress) : $"{FileName}: {StatusText}";
}
