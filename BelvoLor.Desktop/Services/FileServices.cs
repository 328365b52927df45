using BelvoLor.Client.Api;

namespace BelvoLor.Desktop.Services;

/// <summary>What a shell needs to move files: the transfers, the file dialogs, the downloads
/// folder and the system's opener. The shell hands them on to its sections.</summary>
public sealed record FileServices(FileTransferClient Transfer, IFileDialogs Dialogs, DownloadStore Downloads, UrlLauncher Launcher);
