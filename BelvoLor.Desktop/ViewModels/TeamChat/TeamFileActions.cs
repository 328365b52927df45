/*
 * Fetches team-chat attachments for three uses: in-memory inline previews, downloading into the
 * downloads folder and opening the file, and saving through a save dialog. All three get their URL
 * from LinkAsync. LinkAsync caches one server-issued URL per file id and link kind until shortly
 * before that URL expires. Two guards stop duplicate preview fetches: the shell's preview cache
 * and a set of ids already in flight. Opening and saving are guarded by the attachment's
 * IsDownloading flag.
 */
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.ViewModels.TeamChat;

internal sealed class TeamFileActions(ShellContext context)
{
    public const long MaxPreviewBytes = 2 * 1024 * 1024;
    public const int MaxPreviewsPerLoad = 8;
    /// <summary>
    /// Upper bound on how long a cached link is reused, even when the server grants a longer
    /// expiry.
    /// </summary>
    private static readonly TimeSpan LinkLifetime = TimeSpan.FromMinutes(50);
    /// <summary>
    /// Subtracted from every stored expiry so a link is not handed out just before it lapses.
    /// </summary>
    private static readonly TimeSpan LinkMargin = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Keyed by file id and link kind, because preview and download links are separate requests;
    /// Until is the moment the URL stops being reused.
    /// </summary>
    private readonly Dictionary<(string Id, bool Download), (Uri Url, DateTimeOffset Until)> _links = [];
    /// <summary>
    /// Ids whose preview fetch is running, so overlapping calls for one attachment download it
    /// once.
    /// </summary>
    private readonly HashSet<string> _previewsLoading = [];

    // Pre-fetches inline previews for the given attachments, one after the
    // other, and stops as soon as the shell is paused. MaxPreviewsPerLoad
    // bounds a large backlog: each preview is a media download.
    public async Task LoadPreviewsAsync(IEnumerable<TeamAttachmentItemViewModel> attachments)
    {
        // ToList snapshots the filtered items before the first await, so the loop no longer
        // enumerates the caller's sequence between downloads.
        foreach (var attachment in attachments
            .Where(a => a.CanShowPreview && a.PreviewBytes is null)
            .Take(MaxPreviewsPerLoad)
            .ToList())
        {
            if (context.IsPaused)
                return;
            await LoadPreviewAsync(attachment);
        }
    }

    public async Task LoadPreviewAsync(TeamAttachmentItemViewModel attachment)
    {
        if (!attachment.CanShowPreview || attachment.PreviewBytes is not null)
            return;
        // A preview already in the shell-wide cache fills the item without any request.
        if (context.ImagePreviews.TryGet(attachment.Id, out var cached))
        {
            attachment.PreviewBytes = cached;
            return;
        }
        // Add returns false when a fetch for this id is already running, and this call then leaves
        // the work to it.
        if (!_previewsLoading.Add(attachment.Id))
            return;
        try
        {
            var link = await LinkAsync(attachment.Id, download: false, quiet: true);
            if (link is null)
                return;
            using var buffer = new MemoryStream();
            await context.Transfer.DownloadAsync(link, buffer);
            var bytes = buffer.ToArray();
            // An empty body, or one over 2 MiB (2 * 1024 * 1024 bytes), is neither cached nor
            // shown, so a later call tries again.
            if (bytes.LongLength is 0 or > MaxPreviewBytes)
                return;
            context.ImagePreviews.Add(attachment.Id, bytes);
            attachment.PreviewBytes = bytes;
        }
        catch (Exception exception)
        {
            // Preview failures go to Observe, while open and save failures go to Report.
            context.Observe(exception);
        }
        finally
        {
            // Runs on every path, including the early returns, so the id can be fetched again.
            _previewsLoading.Remove(attachment.Id);
        }
    }

    public async Task OpenAsync(TeamAttachmentItemViewModel attachment)
    {
        // A download already in flight absorbs every further action.
        if (attachment.IsDownloading)
            return;
        if (!attachment.CanOpenDirectly)
        {
            // An unexpected extension is opened only through the native save
            // dialog, never directly. SaveAsync reports its own outcome.
            context.Report(new UserMessageException(L.UnsafeFileWarning));
            await SaveAsync(attachment);
            return;
        }
        attachment.IsDownloading = true;
        try
        {
            var link = await LinkAsync(attachment.Id, download: true);
            if (link is null)
                return;
            var targetPath = context.Downloads.NewTargetPath(attachment.SafeFileName);
            // FileMode.CreateNew throws instead of overwriting an existing path. The using block
            // closes the file before it is marked and launched.
            await using (var target = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await context.Transfer.DownloadAsync(link, target);
            DownloadStore.MarkAsDownloaded(targetPath);
            context.Launcher.Open(targetPath);
        }
        catch (Exception exception)
        {
            // The link is forgotten on failure, so the next manual action
            // asks the server instead of reusing it.
            Forget(attachment.Id);
            context.Report(exception);
        }
        finally
        {
            attachment.IsDownloading = false;
        }
    }

    public async Task SaveAsync(TeamAttachmentItemViewModel attachment)
    {
        if (attachment.IsDownloading)
            return;
        var target = await context.Dialogs.SaveFileAsync(attachment.SafeFileName);
        if (target is null)
            return;
        attachment.IsDownloading = true;
        try
        {
            // The dialog's stream is disposed on every exit, including the return when no link is
            // available.
            await using (target.Stream)
            {
                var link = await LinkAsync(attachment.Id, download: true);
                if (link is null)
                    return;
                await context.Transfer.DownloadAsync(link, target.Stream);
            }
            // A target without a local path is written but not marked as downloaded.
            if (target.LocalPath is not null)
                DownloadStore.MarkAsDownloaded(target.LocalPath);
        }
        catch (Exception exception)
        {
            Forget(attachment.Id);
            context.Report(exception);
        }
        finally
        {
            attachment.IsDownloading = false;
        }
    }

    private async Task<Uri?> LinkAsync(string fileId, bool download, bool quiet = false)
    {
        var now = context.Time.GetUtcNow();
        // The stored Until already has LinkMargin subtracted.
        if (_links.TryGetValue((fileId, download), out var cached) && now < cached.Until)
            return cached.Url;
        var link = await context.Api.GetTeamFileAsync(fileId, download);
        if (link is null)
        {
            if (!quiet)
                context.Report(new UserMessageException(L.FileUnavailable));
            return null;
        }
        // A server expiry of now+10 min is kept and stored as now+9 min. No expiry, or one at
        // now+2 h, becomes now+50 min and is stored as now+49 min.
        var expiresAt = link.ExpiresAt is { } value && value < now + LinkLifetime
            ? value
            : now + LinkLifetime;
        _links[(fileId, download)] = (link.Url, expiresAt - LinkMargin);
        return link.Url;
    }

    /// <summary>
    /// Drops both the preview and the download link for the id.
    /// </summary>
    private void Forget(string fileId)
    {
        _links.Remove((fileId, false));
        _links.Remove((fileId, true));
    }
}
