using System.IO;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// File download, save and preview flows for conversation messages.
internal sealed class FileActions
{
    private ShellContext _shell;

    /// Images up to this size are decrypted for automatic preview. Everything is still only displayed,
    /// never written to disk, until the operator explicitly saves it.
    public const long MaxPreviewBytes = 2 * 1024 * 1024;

    /// Previews fetched per conversation load, so one attachment-heavy chat costs bounded bandwidth.
    public const int MaxPreviewsPerConversation = 8;

    public FileActions(ShellContext context)
    {
        _shell = context;
    }

    /// Decrypts the most recent previewable images of the newly loaded conversation.
    public async Task LoadPreviewsAsync(IEnumerable<MessageItemViewModel> messages)
    {
        // Reverse before Take keeps the newest eight previewable images, assuming messages arrive
        // oldest first.
        var candidates = messages
            .Where(m => m.CanShowPreview && m.PreviewBytes == null)
            .Reverse()
            .Take(MaxPreviewsPerConversation)
            .ToList();
        foreach (var item in candidates)
        {
            // Checked before each download so pausing stops the remaining sequential fetches; the
            // one in flight still completes.
            if (_shell.IsPaused)
            {
                return;
            }

            await LoadPreviewAsync(item);
        }
    }

    public async Task LoadPreviewAsync(MessageItemViewModel item)
    {
        // Skips items already showing a preview, so repeated calls per conversation load cost no
        // extra download.
        if (!item.CanShowPreview || item.PreviewBytes != null || item.FileId is not { } id)
        {
            return;
        }

        if (_shell.ImagePreviews.TryGet(id, out var cached))
        {
            item.PreviewBytes = cached;
            return;
        }

        try
        {
            using var buffer = new MemoryStream();
            // The whole file is buffered before the size check, so an oversized image is still
            // fully downloaded once, then discarded.
            await _shell.Transfer.DownloadAsync(
                await _shell.Api.GetFileDownloadUrlAsync(id), buffer, cancellationToken: default);
            var bytes = buffer.ToArray();
            // Empty or oversized results are neither cached nor shown, leaving PreviewBytes null;
            // a later call will try again.
            if (bytes.Length == 0 || bytes.Length > MaxPreviewBytes)
            {
                return;
            }

            _shell.ImagePreviews.Add(id, bytes);
            item.PreviewBytes = bytes;
        }
        catch (Exception exception)
        {
            // Preview failures are observed rather than reported, so a broken thumbnail raises no
            // user-facing error.
            _shell.Observe(exception);
        }
    }

    /// Downloads into a new target path, marks it as downloaded and opens it. Files that are not
    /// safe to open directly are offered for saving instead.
    public async Task OpenAsync(MessageItemViewModel item)
    {
        if (item.FileId is not { } id || item.IsDownloading)
        {
            return;
        }

        // Unsafe files go through the save dialog instead, after the warning is shown.
        if (!item.CanOpenDirectly)
        {
            _shell.Report(new UserMessageException(Localization.L.UnsafeFileWarning));
            await SaveAsync(item);
            return;
        }

        // Set before the first await so a second click during download returns early at the
        // IsDownloading check.
        item.IsDownloading = true;
        try
        {
            var path = _shell.Downloads.NewTargetPath(item.SafeFileName);
            // CreateNew fails rather than overwrite if the target path already exists.
            await using (var target = new FileStream(
                path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await _shell.Transfer.DownloadAsync(
                    await _shell.Api.GetFileDownloadUrlAsync(id), target);
            }

            // Marking and opening happen only after the stream is disposed, so the file is
            // complete and unlocked.
            DownloadStore.MarkAsDownloaded(path);
            _shell.Launcher.Open(path);
        }
        catch (Exception exception)
        {
            _shell.Report(exception);
        }
        finally
        {
            item.IsDownloading = false;
        }
    }

    public async Task SaveAsync(MessageItemViewModel item)
    {
        if (item.FileId is not { } id || item.IsDownloading)
        {
            return;
        }

        var target = await _shell.Dialogs.SaveFileAsync(item.SafeFileName);
        // A cancelled dialog returns before IsDownloading is set, so the item is never left stuck
        // downloading.
        if (target == null)
        {
            return;
        }

        item.IsDownloading = true;
        try
        {
            await using (target.Stream)
            {
                await _shell.Transfer.DownloadAsync(
                    await _shell.Api.GetFileDownloadUrlAsync(id), target.Stream);
            }

            // Only marked when the save target has a local file path.
            if (target.LocalPath is { } localPath)
            {
                DownloadStore.MarkAsDownloaded(localPath);
            }
        }
        catch (Exception exception)
        {
            _shell.Report(exception);
        }
        finally
        {
            item.IsDownloading = false;
        }
    }
}
