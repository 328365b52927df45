using System.Collections.ObjectModel;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// The files on their way into one conversation, sent one after the other: the bytes go to the
/// storage address the server hands out, and the confirmation turns them into a file message. A
/// failed file stays for a retry until it is dismissed.
/// </summary>
public sealed class UploadQueue(ShellContext context, string conversationId, Action<Message> deliver,
    Func<string, Task<bool>> reloadAndFind)
{
    private readonly CancellationTokenSource _lifetime = new();
    private bool _sending;

    public ObservableCollection<UploadItemViewModel> Items { get; } = [];

    /// <summary>A failed file counts too: its bytes have not gone out yet.</summary>
    public bool HasPending => Items.Count > 0;

    public void Add(IReadOnlyList<IPickedFile> files)
    {
        foreach (var file in files)
        {
            Items.Add(new UploadItemViewModel(file));
        }

        _ = SendWaitingAsync();
    }

    /// <summary>Files whose message has arrived, live or in the history, are done.</summary>
    public void CompleteDelivered(IEnumerable<string> fileIds)
    {
        var delivered = fileIds.ToHashSet();
        foreach (var item in Items.Where(i => i.FileId is { } id && delivered.Contains(id)).ToList())
        {
            Items.Remove(item);
        }
    }

    public void Retry(UploadItemViewModel item)
    {
        if (item.State != UploadState.Failed)
        {
            return;
        }

        item.State = UploadState.Waiting;
        _ = SendWaitingAsync();
    }

    /// <summary>Drops the file; one still uploading is cancelled.</summary>
    public void Dismiss(UploadItemViewModel item)
    {
        item.Cancellation?.Cancel();
        Items.Remove(item);
    }

    public void Stop() => _lifetime.Cancel();

    private async Task SendWaitingAsync()
    {
        // One loop sends for the whole queue; files added meanwhile wait their turn.
        if (_sending)
        {
            return;
        }

        _sending = true;
        try
        {
            while (!_lifetime.IsCancellationRequested && Items.FirstOrDefault(i => i.State == UploadState.Waiting) is { } item)
            {
                await SendAsync(item);
            }
        }
        finally
        {
            _sending = false;
        }
    }

    private async Task SendAsync(UploadItemViewModel item)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        item.Cancellation = cancellation;
        item.FileId = null;
        item.Progress = 0;
        item.State = UploadState.Uploading;
        var file = item.File;
        try
        {
            var ticket = await context.Api.StartFileUploadAsync(conversationId, file.Name, file.MimeType, file.Size,
                cancellation.Token);
            item.FileId = ticket.FileId;
            await using (var content = await file.OpenReadAsync())
            {
                await context.Transfer.UploadAsync(ticket.UploadUrl, content, file.Size, file.MimeType,
                    new Progress<long>(sent => item.Progress = (int)(sent * 100 / Math.Max(1, file.Size))),
                    cancellation.Token);
            }

            item.State = UploadState.Delivering;
            var message = await context.Api.ConfirmFileUploadAsync(ticket.FileId, conversationId, cancellation.Token);
            if (message is not null)
            {
                deliver(message);
            }

            // Without the message in the answer, the history says whether it has arrived; if not,
            // its live event completes it.
            if (message is not null || await reloadAndFind(ticket.FileId))
            {
                Items.Remove(item);
            }
        }
        catch (Exception) when (cancellation.IsCancellationRequested)
        {
            // Dismissed or stopped: nothing is left to show.
        }
        catch (Exception error)
        {
            item.State = UploadState.Failed;
            context.Report(error);
        }
        finally
        {
            item.Cancellation = null;
        }
    }
}
