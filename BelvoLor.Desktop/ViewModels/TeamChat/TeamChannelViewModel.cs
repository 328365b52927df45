using System.Collections.ObjectModel;
using BelvoLor.Client.Api;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Inbox;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelvoLor.Desktop.ViewModels.TeamChat;

/// <summary>
/// The open team channel: its messages, newest last and paged back on request, the composer with
/// its @-mentions and edit mode, and the files on their way in.
/// </summary>
public sealed partial class TeamChannelViewModel : ViewModelBase, ISuggestionKeyTarget
{
    /// <summary>The team chat takes at most 20 MB per file (L.TeamFileTooLarge).</summary>
    public const long MaxFileBytes = 20 * 1024 * 1024;

    private readonly ShellContext _context;
    private readonly TeamChatViewModel _parent;
    private readonly TeamFileActions _files;
    private readonly Action<string> _openConversation;
    private readonly CancellationTokenSource _lifetime = new();
    private string? _olderCursor;
    private string? _markedReadId;
    private int _mentionStart = -1;
    private bool _uploading;

    internal TeamChannelViewModel(ShellContext context, TeamChannelItemViewModel item, TeamChatViewModel parent,
        TeamFileActions files, Action<string> openConversation)
    {
        _context = context;
        Item = item;
        _parent = parent;
        _files = files;
        _openConversation = openConversation;
    }

    /// <summary>Asks the view to put the caret into the composer (edit started, mention picked).</summary>
    public event EventHandler? ComposerFocusRequested;

    public TeamChannelItemViewModel Item { get; }

    public string Id => Item.Id;

    public string Title => Item.Title;

    /// <summary>Oldest first.</summary>
    public ObservableCollection<TeamChatMessageViewModel> Messages { get; } = [];

    public ObservableCollection<TeamUploadItemViewModel> Uploads { get; } = [];

    public ObservableCollection<TeamMentionItemViewModel> MentionSuggestions { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoMessages))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    public partial bool HasOlder { get; private set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    public partial string ComposerText { get; set; } = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditing), nameof(SendLabel))]
    public partial TeamChatMessageViewModel? EditingMessage { get; private set; }

    public bool IsEditing => EditingMessage is not null;

    public bool HasNoMessages => !IsLoading && Messages.Count == 0;

    public bool HasMentionSuggestions => MentionSuggestions.Count > 0;

    /// <summary>A lite seat, a read-only workspace or an archived channel: the messages can only be read.</summary>
    public bool IsReadOnly => _context.IsReadOnly || Item.IsArchived;

    public bool CanWrite => !IsReadOnly;

    public string ReadOnlyHint => Item.IsArchived ? L.TeamArchivedHint : _context.IsReadOnly ? L.TeamLiteHint : string.Empty;

    public string ComposerPlaceholder => L.TeamComposerPlaceholder(Title);

    public string SendLabel => IsEditing ? L.TeamSaveEdit : L.TeamSend;

    /// <summary>The newest page of messages; the channel is then read up to its newest one.</summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var page = await _context.Api.GetTeamMessagesAsync(Id, cancellationToken: _lifetime.Token);
            Messages.Clear();
            foreach (var message in page.Items.Reverse())
                Messages.Add(New(message));
            _olderCursor = page.Cursor;
            HasOlder = page.HasMore;
            ShowReadByOthers(Item.Channel.Members?.Where(m => !_context.Me.Is(m.User.Id)).Max(m => m.LastReadAt));
            _ = _files.LoadPreviewsAsync(Messages.SelectMany(m => m.Attachments));
            await MarkReadAsync();
        }
        catch (Exception) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            _context.Report(exception);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task LoadOlderAsync()
    {
        if (_olderCursor is null || IsLoading)
            return;
        IsLoading = true;
        try
        {
            var page = await _context.Api.GetTeamMessagesAsync(Id, _olderCursor, cancellationToken: _lifetime.Token);
            // The page comes newest first; inserting each at the top leaves the oldest there.
            foreach (var message in page.Items.Where(m => Find(m.Id) is null))
                Messages.Insert(0, New(message));
            _olderCursor = page.Cursor;
            HasOlder = page.HasMore;
        }
        catch (Exception exception)
        {
            _context.Report(exception);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private bool CanSend() => CanWrite && ComposerText.Trim().Length > 0;

    /// <summary>Sends the composer's text, or saves it into the message being edited.</summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        var text = ComposerText.Trim();
        if (text.Length == 0)
            return;
        if (EditingMessage is { } editing)
        {
            await SaveEditAsync(editing, text);
            return;
        }

        ComposerText = string.Empty;
        var pending = TeamChatMessageViewModel.Pending(Id, text, _context.Time.GetUtcNow(), _parent, _context.Me, () => IsReadOnly);
        Messages.Add(pending);
        OnPropertyChanged(nameof(HasNoMessages));
        await DeliverAsync(pending);
    }

    /// <summary>Sends a failed message again, with what it carried the first time.</summary>
    [RelayCommand]
    private async Task RetryMessageAsync(TeamChatMessageViewModel message)
    {
        if (!message.IsFailed)
            return;
        message.State = MessageDeliveryState.Sending;
        await DeliverAsync(message);
    }

    private async Task DeliverAsync(TeamChatMessageViewModel pending)
    {
        try
        {
            var stored = await _context.Api.SendTeamMessageAsync(Id, pending.Message.Content, cancellationToken: _lifetime.Token);
            if (stored is null)
            {
                pending.State = MessageDeliveryState.Sent;
                return;
            }

            // The live event may have brought the message first.
            if (Find(stored.Id) is { } shown && shown != pending)
                Messages.Remove(pending);
            else
                pending.Apply(stored);
            Item.ShowLast(stored);
        }
        catch (Exception) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            pending.State = MessageDeliveryState.Failed;
            _context.Report(exception);
        }
    }

    /// <summary>Puts an own message's text into the composer; sending then saves the change.</summary>
    internal void BeginEdit(TeamChatMessageViewModel message)
    {
        if (!message.CanEdit)
            return;
        EditingMessage = message;
        ComposerText = message.Message.Content;
        ComposerFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void CancelEdit()
    {
        EditingMessage = null;
        ComposerText = string.Empty;
    }

    private async Task SaveEditAsync(TeamChatMessageViewModel message, string text)
    {
        try
        {
            if (text != message.Message.Content && await _context.Api.EditTeamMessageAsync(message.Id, text, _lifetime.Token) is { } edited)
                message.Apply(edited);
            CancelEdit();
        }
        catch (Exception exception)
        {
            // The changed text stays in the composer for another try.
            _context.Report(exception);
        }
    }

    /// <summary>Removes an own message; the channel keeps the note that it was deleted.</summary>
    internal async Task DeleteAsync(TeamChatMessageViewModel message)
    {
        if (!message.CanDelete)
            return;
        try
        {
            await _context.Api.DeleteTeamMessageAsync(message.Id, _lifetime.Token);
            message.Apply(message.Message with { Content = string.Empty, Attachments = [], RemovedAt = _context.Time.GetUtcNow() });
            if (EditingMessage == message)
                CancelEdit();
        }
        catch (Exception exception)
        {
            _context.Report(exception);
        }
    }

    /// <summary>Edit and delete are offered as they stand when the menu opens.</summary>
    [RelayCommand]
    private void ShowMessageActions(TeamChatMessageViewModel message) => message.RefreshActions();

    /// <summary>The customer conversation a message refers to opens in the conversations section.</summary>
    [RelayCommand]
    private void OpenThread(TeamChatMessageViewModel message)
    {
        if (message.Message.ConversationId is { } conversationId)
            _openConversation(conversationId);
    }

    [RelayCommand]
    private Task OpenFileAsync(TeamAttachmentItemViewModel attachment) => _files.OpenAsync(attachment);

    [RelayCommand]
    private Task SaveFileAsync(TeamAttachmentItemViewModel attachment) => _files.SaveAsync(attachment);

    [RelayCommand]
    private async Task AttachAsync()
    {
        try
        {
            AddFiles(await _context.Dialogs.PickFilesAsync());
        }
        catch (Exception exception)
        {
            _context.Report(exception);
        }
    }

    /// <summary>Each file goes up and into the channel as a message of its own; one over 20 MB is
    /// refused with its name.</summary>
    public void AddFiles(IReadOnlyList<IPickedFile> files)
    {
        if (IsReadOnly)
            return;
        foreach (var file in files)
        {
            if (file.Size > MaxFileBytes)
                _context.Report(new UserMessageException(L.TeamFileTooLarge(file.Name)));
            else
                Uploads.Add(new TeamUploadItemViewModel(file));
        }

        _ = SendUploadsAsync();
    }

    [RelayCommand]
    private void DropFiles(FileDrop drop)
    {
        AddFiles(drop.Files);
        if (drop.HadUnsupportedItems)
            _context.Report(new UserMessageException(L.DropNotSupported));
    }

    [RelayCommand]
    private void RetryUpload(TeamUploadItemViewModel upload)
    {
        if (!upload.IsFailed)
            return;
        upload.State = TeamUploadState.Waiting;
        _ = SendUploadsAsync();
    }

    /// <summary>Drops the file; one still uploading is cancelled.</summary>
    [RelayCommand]
    private void RemoveUpload(TeamUploadItemViewModel upload)
    {
        upload.Cancellation?.Cancel();
        Uploads.Remove(upload);
    }

    private async Task SendUploadsAsync()
    {
        // One loop sends for the whole channel; files added meanwhile wait their turn.
        if (_uploading)
            return;
        _uploading = true;
        try
        {
            while (!_lifetime.IsCancellationRequested && Uploads.FirstOrDefault(u => u.State == TeamUploadState.Waiting) is { } upload)
                await UploadAsync(upload);
        }
        finally
        {
            _uploading = false;
        }
    }

    private async Task UploadAsync(TeamUploadItemViewModel upload)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        upload.Cancellation = cancellation;
        upload.Progress = 0;
        upload.State = TeamUploadState.Uploading;
        var file = upload.File;
        try
        {
            var ticket = await _context.Api.StartTeamFileUploadAsync(file.Name, file.MimeType, file.Size, cancellation.Token);
            upload.FileId = ticket.FileId;
            await using (var content = await file.OpenReadAsync())
            {
                await _context.Transfer.UploadAsync(ticket.UploadUrl, content, file.Size, file.MimeType,
                    new Progress<long>(sent => upload.Progress = (int)(sent * 100 / Math.Max(1, file.Size))), cancellation.Token);
            }

            upload.State = TeamUploadState.Ready;
            var message = await _context.Api.SendTeamMessageAsync(Id, null, null, [ticket.FileId], cancellation.Token);
            if (message is not null)
                Receive(message);
            Uploads.Remove(upload);
        }
        catch (Exception) when (cancellation.IsCancellationRequested)
        {
            // Removed or closed: nothing is left to show.
        }
        catch (Exception exception)
        {
            upload.State = TeamUploadState.Failed;
            _context.Report(exception);
        }
        finally
        {
            upload.Cancellation = null;
        }
    }

    /// <summary>Offers the channel's members when the word being typed starts with "@".</summary>
    partial void OnComposerTextChanged(string value)
    {
        MentionSuggestions.Clear();
        var at = value.LastIndexOf('@');
        _mentionStart = at >= 0 && (at == 0 || char.IsWhiteSpace(value[at - 1])) && !value[at..].Contains('\n') ? at : -1;
        if (_mentionStart >= 0)
        {
            var query = value[(at + 1)..];
            foreach (var user in (Item.Channel.Members ?? []).Select(m => m.User)
                         .Where(u => !_context.Me.Is(u.Id) && u.DisplayName?.StartsWith(query, StringComparison.CurrentCultureIgnoreCase) == true))
                MentionSuggestions.Add(new TeamMentionItemViewModel(user.Id, user.DisplayName!));
        }

        // The first suggestion is the one picked by default.
        if (MentionSuggestions.Count > 0)
            MentionSuggestions[0].IsSelected = true;
        OnPropertyChanged(nameof(HasMentionSuggestions));
    }

    /// <summary>Completes the "@…" being typed with the member's name.</summary>
    [RelayCommand]
    private void SelectMember(TeamMentionItemViewModel member)
    {
        if (_mentionStart < 0)
            return;
        ComposerText = ComposerText[.._mentionStart] + "@" + member.DisplayName + " ";
        ComposerFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The composer's keys while members are offered: Up and Down move the mark, Tab or
    /// Enter takes the marked member, Esc closes the list.</summary>
    public bool HandleSuggestionKey(SuggestionKey key)
    {
        var marked = MentionSuggestions.FirstOrDefault(m => m.IsSelected);
        if (marked is null || key is SuggestionKey.PageUp or SuggestionKey.PageDown)
            return false;
        switch (key)
        {
            case SuggestionKey.Accept:
                SelectMember(marked);
                break;
            case SuggestionKey.Close:
                MentionSuggestions.Clear();
                OnPropertyChanged(nameof(HasMentionSuggestions));
                break;
            default:
                marked.IsSelected = false;
                MentionSuggestions[Math.Clamp(MentionSuggestions.IndexOf(marked) + (key == SuggestionKey.Down ? 1 : -1), 0, MentionSuggestions.Count - 1)].IsSelected = true;
                break;
        }
        return true;
    }

    /// <summary>A live event of this channel: a message new or changed, or another member's read marker.</summary>
    internal void OnLive(TeamChatEvent teamEvent)
    {
        if (teamEvent.Message is { } message)
        {
            var isNew = Find(message.Id) is null;
            Receive(message);
            if (isNew && !_context.Me.Is(message.AuthorId))
            {
                if (_parent.IsShown)
                    _ = MarkReadAsync();
                else
                    Item.UnreadCount++;
            }
        }
        else if (teamEvent.Name == "team.read" && !_context.Me.Is(teamEvent.UserId))
        {
            ShowReadByOthers(Find(teamEvent.MessageId)?.CreatedAt);
        }
    }

    /// <summary>A stored message: a copy already shown (or its pending one) takes it, else it is added.</summary>
    private void Receive(TeamMessage message)
    {
        var shown = Find(message.Id)
            ?? Messages.FirstOrDefault(m => m.IsPending && _context.Me.Is(message.AuthorId) && m.Message.Content == message.Content);
        if (shown is not null)
        {
            shown.Apply(message);
            Item.ShowLast(message);
            return;
        }

        var item = New(message);
        Messages.Add(item);
        Item.ShowLast(message);
        OnPropertyChanged(nameof(HasNoMessages));
        _ = _files.LoadPreviewsAsync(item.Attachments);
    }

    /// <summary>Marks the channel read up to its newest stored message while the section is shown.</summary>
    internal async Task MarkReadAsync()
    {
        var newest = Messages.LastOrDefault(m => m.Id.Length > 0);
        if (newest is null || !_parent.IsShown || newest.Id == _markedReadId)
            return;
        _markedReadId = newest.Id;
        Item.UnreadCount = 0;
        _parent.RecountUnread();
        try
        {
            await _context.Api.MarkTeamChannelReadAsync(Id, newest.Id, _lifetime.Token);
        }
        catch (Exception exception)
        {
            _context.Observe(exception);
        }
    }

    /// <summary>Own messages up to the time another member read are shown as seen.</summary>
    private void ShowReadByOthers(DateTimeOffset? until)
    {
        foreach (var message in Messages.Where(m => m.IsOutgoing && m.CreatedAt <= until))
            message.IsReadByOthers = true;
    }

    /// <summary>Stops what still runs for this channel once another is opened.</summary>
    internal void Close() => _lifetime.Cancel();

    private TeamChatMessageViewModel? Find(string? id) =>
        id is null ? null : Messages.FirstOrDefault(m => m.Id == id);

    private TeamChatMessageViewModel New(TeamMessage message) => new(message, _parent, _context.Me, () => IsReadOnly);
}
