/*
 * Keeps one conversation's transcript and composer in step with the server. LoadCoreAsync fetches
 * the header and history together, and Rebuild and Append sort and group the items. A send puts a
 * pending item into the list at once, and it is confirmed later either by the API's answer or by
 * its live echo in ReceiveLive. _loadTask makes loads run one after another, and _headerGate
 * guards a coalesced header reload. The counters _typingVersion and _aiVersion make older
 * AfterAsync timers do nothing, and AfterAsync posts each timer's action to the UI thread.
 */
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System;
using System.Net;

namespace BelvoLor.Desktop.ViewModels.Inbox;

public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{
    public string SendToolTip => IsNoteMode ? L.SaveNote : L.SendReply;
    /// <summary>
    /// Attachments belong to replies only, so note mode and disabled uploads both turn this off.
    /// DropFiles uses this same test before it picks which message explains a refused drop.
    /// </summary>
    public bool CanAttach => CanCompose && IsReplyMode && !_context.UploadsDisabled;


    public bool ShowAiActiveHint => IsReplyMode && OffersTakeOver && IsAiActive;

    public bool ShowNoteOnlyHint => IsNoteMode && !HasPlaceholders;

    public bool ShowClosedHint => IsReplyMode && IsClosed && !_context.IsReadOnly;


    public bool HasTypingText => TypingText is not null;

    [ObservableProperty]
    public partial bool IsAiStreaming { get; private set; }

    [ObservableProperty]
    public partial string? AiStreamText { get; private set; } = string.Empty;


    /// <summary>
    /// The first call starts the load and every later call shares that task. LoadCoreAsync sets
    /// _loadTask back to null when it fails, so the next call after a failed load starts a fresh
    /// one.
    /// </summary>
    public Task LoadAsync() => _loadTask ??= LoadCoreAsync();

    public async Task ReloadAsync()
    {
        // A new load starts only after the running one ends, so two loads never rebuild Messages
        // at the same time; a caller that waited behind another caller's new load waits again.
        while (_loadTask is { IsCompleted: false } running)
            await running;
        // _loadTask is set before the await, so LoadAsync and any other ReloadAsync caller see
        // this load as the running one.
        _loadTask = LoadCoreAsync();
        await _loadTask;
    }


    async Task ReloadHeaderAfterAsync(Task running)
    {
        // This is the queued reload, so it waits for the fetch in flight to end before it starts
        // its own.
        await running;

        Task reload;
        lock (_headerGate)
        {
            // _queuedHeaderReload is cleared under the lock, so a header event that arrives during
            // this new fetch queues one more fetch behind it.
            _queuedHeaderReload = null;
            reload = _headerReload = ReloadHeaderCoreAsync();
        }
        await reload;
    }

    async Task ReloadHeaderCoreAsync() {
        // Errors are reported here and never thrown, so callers awaiting a header reload always
        // complete normally.
        try {
            var conversation = await _context.Api.GetConversationAsync(Id);
            ApplyConversation(conversation);
        } catch (Exception ex) { _context.Report(ex); }
    }


    void ApplyConversation(Conversation conversation)
    {
        // _applyingHeader is true exactly while the server's values are written into Conversation,
        // VisitorPresence and SelectedPriority.
        _applyingHeader = true;
        Conversation = conversation;
        VisitorPresence = conversation.VisitorPresence ?? "offline";
        // A priority that matches no option leaves SelectedPriority null.
        SelectedPriority = PriorityOptions.FirstOrDefault(p => p.Value == conversation.Priority);
        _applyingHeader = false;
        NotifyStates();
        ConversationChanged?.Invoke(this, conversation);
    }


    [RelayCommand(CanExecute = nameof(CanSend), AllowConcurrentExecutions = true)]
    async Task SendAsync()
    {
        // Mode and the trimmed text are captured before any await, so switching the mode mid-send
        // doesn't change what is sent.
        var mode = Mode;
        var text = DraftText.Trim();
        // CanSend only checks for whitespace, and concurrent executions are allowed, so length and
        // permission are checked again here. Text longer than MaxMessageLength is dropped silently
        // and the draft is kept.
        if (text.Length == 0 || text.Length > BelvoLorApi.MaxMessageLength || !CanComposeIn(mode))
            return;

        IReadOnlyList<CopilotFeedbackItem> feedback = Array.Empty<CopilotFeedbackItem>();
        // Copilot feedback goes with replies only; a note throws away whatever feedback was
        // collected.
        if (mode == ComposerMode.Reply)
            feedback = _copilotFeedback.TakeForReply(text);
        else
            _copilotFeedback.Discard();

        // _sendingDraft is true only while a send empties the composer.
        _sendingDraft = true;
        DraftText = string.Empty;
        _sendingDraft = false;
        await SendCoreAsync(mode, text, feedback);
    }

    bool CanSend() => CanCompose && !string.IsNullOrWhiteSpace(DraftText) && !ShowDictationRow;


    [RelayCommand]
    async Task DeleteNoteAsync(MessageItemViewModel item)
    {
        // The item is removed only after the API call succeeds; on failure it stays in the list
        // and the error is reported.
        if (!item.CanDelete || _context.IsReadOnly) return;
        try
        {
            await _context.Api.DeleteNoteAsync(item.Id);
            Messages.Remove(item);
            Regroup();
        }
        catch (Exception ex) { _context.Report(ex); }
    }

    [RelayCommand(CanExecute = nameof(CanAttach))]
    async Task AttachAsync()
    {
        var files = await _context.Dialogs.PickFilesAsync();
        // CanAttach is read again because the conversation can change while the file picker is
        // open.
        if (files.Count > 0 && CanAttach)
            Uploads.Add(files);
    }

    [RelayCommand]
    void DropFiles(FileDrop drop)
    {
        if (drop.Files.Count > 0)
        {
            // A refused drop gets a message only for note mode or for disabled uploads. In any
            // other case, such as a closed conversation, the files are dropped without a word.
            if (CanAttach) Uploads.Add(drop.Files);
            else if (CanCompose && IsNoteMode) _context.Report(new UserMessageException(L.AttachOnlyInReplies));
            else if (_context.UploadsDisabled) _context.Report(new UserMessageException(L.UploadsDisabled));
        }
        // Unsupported items are reported on their own, even when the rest of the drop was
        // accepted.
        if (drop.HadUnsupportedItems)
            _context.Report(new UserMessageException(L.DropNotSupported));
    }

    [RelayCommand]
    void RetryUpload(UploadItemViewModel item) => Uploads.Retry(item);

    [RelayCommand]
    void DismissUpload(UploadItemViewModel item) => Uploads.Dismiss(item);

    [RelayCommand]
    Task OpenFileAsync(MessageItemViewModel item) => new FileActions(_context).OpenAsync(item);

    [RelayCommand]
    Task SaveFileAsync(MessageItemViewModel item) => new FileActions(_context).SaveAsync(item);

    [RelayCommand]
    void SetPriority(PriorityOption option) => SelectedPriority = option;

    [RelayCommand(CanExecute = nameof(CanTakeOver))]
    Task TakeOverAsync()
        => RunActionAsync(() => _context.Api.TakeOverConversationAsync(Id), conflictMessage: L.AlreadyTakenOver);

    [RelayCommand(CanExecute = nameof(CanResumeAi))]
    Task ResumeAiAsync() => RunActionAsync(() => _context.Api.ResumeAiAsync(Id));


    [RelayCommand(CanExecute = nameof(CanAssignToMe))]
    Task AssignToMeAsync()
    {
        var assignedTo = Conversation?.AssignedUserId;
        // An unassigned conversation, or one already assigned to me, is assigned at once. One held
        // by another user asks for confirmation first.
        if (assignedTo is not null && !_context.Me.Is(assignedTo))
        {
            AssignConfirmationText = L.ConfirmAssignQuestion(ConversationText.PersonName(Conversation!.AssignedUser) ?? L.Agent);
            CancelTransfer();
            ShowAssignConfirmation = true;
            return Task.CompletedTask;
        }

        return RunActionAsync(() => _context.Api.AssignConversationAsync(Id, _context.Me.AssignmentId));
    }

    [RelayCommand]
    Task ConfirmAssignAsync()
    {
        ShowAssignConfirmation = false;
        // The confirmed path skips the ownership check and assigns directly.
        return RunActionAsync(() => _context.Api.AssignConversationAsync(Id, _context.Me.AssignmentId));
    }

    [RelayCommand]
    void CancelAssign() => ShowAssignConfirmation = false;

    [RelayCommand(CanExecute = nameof(CanClose))]
    Task CloseAsync() => RunActionAsync(() => _context.Api.CloseConversationAsync(Id));

    [RelayCommand(CanExecute = nameof(CanReopen))]
    Task ReopenAsync() => RunActionAsync(() => _context.Api.ReopenConversationAsync(Id));

    /// <summary>
    /// A change in capabilities only recomputes the derived states.
    /// </summary>
    void OnCapabilitiesChanged(object? sender, EventArgs e) => NotifyStates();

    /// <summary>The system messages of a handoff (see L.HandoffKey); each one changes the header.</summary>
    private static readonly HashSet<string> HandoffKeys =
        ["handoff_checking", "handoff_connected", "handoff_no_agents_choice", "handoff_visitor_continue_ai", "handoff_timeout"];

    /// <summary>
    /// Runs one header action while busy, then reads the header again (or runs <paramref name="reload"/>).
    /// <paramref name="rule"/> sees an API error first; a conflict shows <paramref name="conflictMessage"/>
    /// instead of the server's text. Returns whether the action went through.
    /// </summary>
    private async Task<bool> RunActionAsync(Func<Task> action, string? conflictMessage = null,
        Func<Task>? reload = null, Action<ApiException>? rule = null)
    {
        IsBusy = true;
        NotifyStates();
        try
        {
            await action();
            // Unless the caller passes its own reload, a successful action is followed by the
            // coalesced header reload.
            await (reload ?? ReloadHeaderAsync)();
            return true;
        }
        catch (ApiException error)
        {
            // rule sees every ApiException before it is reported, including conflicts.
            rule?.Invoke(error);
            if (conflictMessage is not null && (error.StatusCode == HttpStatusCode.Conflict || error.Code == ApiErrorCodes.Conflict))
            {
                // Someone else got there first: say so, and show the state they left.
                _context.Report(new UserMessageException(conflictMessage));
                // The reload is not awaited, so the method returns false right away while the
                // header refreshes in the background.
                _ = ReloadHeaderAsync();
            }
            else
            {
                _context.Report(error);
            }
            return false;
        }
        catch (Exception error)
        {
            _context.Report(error);
            return false;
        }
        finally
        {
            IsBusy = false;
            NotifyStates();
        }
    }

    /// <summary>
    /// Notes are allowed in closed conversations but replies are not. For example, with IsClosed
    /// true, Note gives true and Reply gives false.
    /// </summary>
    bool CanComposeIn(ComposerMode mode) => Conversation is not null && !_context.IsReadOnly && (mode != ComposerMode.Reply || IsClosed == false);



    async Task SendCoreAsync(ComposerMode mode, string text, IReadOnlyList<CopilotFeedbackItem>? feedback = null)
    {
        var kind = mode == ComposerMode.Note ? MessageKind.Note : MessageKind.OwnAgent;
        // The pending item is shown before the API call, so the agent sees the message at once.
        var pending = MessageItemViewModel.Pending(kind, text, _context.Me, _context.Time.GetUtcNow());
        pending.CopilotFeedback = feedback ?? [];
        // A pending note can't be deleted until it has a server id.
        pending.CanDelete = false;
        Append(pending);

        try
        {
            if (mode == ComposerMode.Note)
            {
                var added = await _context.Api.AddNoteAsync(Id, text);
                await RefreshNotesAsync(pending, added);
            }
            else
            {
                var sent = await _context.Api.SendMessageAsync(Id, text);
                // Feedback is sent only after the message is accepted, then cleared, so a later
                // retry of this item doesn't send it twice.
                SendCopilotFeedback(pending.CopilotFeedback);
                pending.CopilotFeedback = [];
                // A live echo handled in ReceiveLive may already have confirmed this item; in that
                // case the API's id and time are not applied on top.
                if (pending.IsSending)
                {
                    pending.Confirm(sent?.Id ?? pending.Id, sent?.CreatedAt ?? pending.CreatedAt);
                    ApplyMessageState(pending);
                }

                // Drop another item carrying the same id as the confirmed message.
                var echoed = Messages.FirstOrDefault(m => !ReferenceEquals(m, pending) && m.Id == pending.Id);
                if (echoed is not null)
                {
                    Messages.Remove(echoed);
                    Regroup();
                }
            }
        }
        catch (Exception ex)
        {
            // The item stays in the list marked failed, and RetryAsync can resend it.
            pending.DeliveryState = MessageDeliveryState.Failed;
            _context.Report(ex);
        }
    }

    async Task RefreshNotesAsync(MessageItemViewModel pending, Note? added)
    {
        IReadOnlyList<Note> notes = [];
        try
        {
            notes = await _context.Api.GetNotesAsync(Id);
        }
        catch (Exception ex)
        {
            // The note is saved; only the list behind it could not be read, so it is confirmed
            // from the save's answer rather than marked failed and saved twice on a retry.
            _context.Observe(ex);
        }
        // Matching by the saved note's id comes first. Otherwise the last note with the same text
        // that isn't already shown is used, which covers a save that returned no note.
        var confirmed = notes.FirstOrDefault(n => n.Id == added?.Id)
                        ?? notes.LastOrDefault(n => n.Content == pending.Text && Messages.All(m => m.Id != n.Id));
        if (pending.IsSending)
            pending.Confirm(confirmed?.Id ?? added?.Id ?? pending.Id, confirmed?.CreatedAt ?? pending.CreatedAt);
        pending.CanDelete = !_context.IsReadOnly;
        // The pending item has just been confirmed, so its note is left out here, and only notes
        // missing from the list are merged in. Rebuild then places them by time.
        var others = notes.Where(n => Messages.All(m => m.Id != n.Id))
            .Select(n => MessageItemViewModel.FromMessage(n.ToMessage(), _context.Me, Title))
            .ToList();
        if (others.Count > 0)
            Rebuild(Messages.Concat(others));
    }

    /// <summary>
    /// Failures are ignored, and MarkedRead is raised only after the server accepted the call.
    /// </summary>
    async Task MarkReadAsync()
    {
        try
        {
            await _context.Api.MarkMessagesReadAsync(Id);
            MarkedRead?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception) { }
    }

    public void ReceiveLive(Message message) {
        var fileId = JsonFields.String(message.Metadata, "file_id");
        // The upload is completed from the metadata before the duplicate check, so a repeated
        // event still clears the upload.
        if (fileId is not null)
            Uploads.CompleteDelivered([fileId]);
        // A message whose id is already listed is ignored, so a live event that races a load or a
        // send shows up once.
        if (Messages.Any(m => m.Id == message.Id)) return;
        var item = MessageItemViewModel.FromMessage(message, _context.Me, Title);

        if (item.IsMine)
        {
            // Own messages are matched to the earliest sending item of the same kind and text.
            // With two identical pending replies, the first echo confirms the first one.
            var pending = Messages.FirstOrDefault(m => m.IsSending && m.Kind == item.Kind && m.Text == item.Text);
            if (pending is not null)
            {
                pending.Confirm(message.Id, message.CreatedAt);
                ApplyMessageState(pending);
                return;
            }
        }

        // A visitor message ends the visitor's typing hint, and a bot message ends the AI stream
        // preview.
        if (item.Kind == MessageKind.Visitor)
            SetTypingText(null);
        if (item.Kind == MessageKind.Bot)
            EndAiStream();
        Append(item);

        // These events change the header, so they trigger the coalesced reload.
        if (message.ContentType is "agent_takeover" or "ai_resumed" or "handoff_reason"
            or "conversation_transferred" or "conversation_reopened"
            || (message.SenderType == "system" && HandoffKeys.Contains(message.Content)))
            _ = ReloadHeaderAsync();

        // Only messages from others mark the conversation read.
        if (!item.IsMine)
            _ = MarkReadAsync();
    }

    public void SetTyping(TypingEvent typing)
    {
        if (typing.SenderType == "agent")
        {
            // My own typing events change nothing; a colleague's typing shows or clears the
            // colleague hint.
            if (!_context.Me.Is(typing.SenderId))
                SetTypingText(typing.IsTyping ? L.ColleagueTyping : null);
            return;
        }

        var text = !typing.IsTyping ? null
            : !string.IsNullOrEmpty(typing.Preview) ? L.VisitorTypingPreview(Title, typing.Preview)
            : L.VisitorTyping(Title);
        SetTypingText(text);
    }

    void SetTypingText(string? text)
    {
        TypingText = text;
        // Every call bumps the version, clears included, so older expiry timers find a newer
        // version and do nothing. Typing at t0 and again at t1 leaves only the t1 timer able to
        // clear the hint.
        var version = ++_typingVersion;
        if (text is null) return;
        _ = AfterAsync(TypingExpiry, () => { if (_typingVersion == version) TypingText = null; });
    }


    void ScheduleAiTimeout()
    {
        // Each start or delta pushes the timeout back, because a timer from an earlier version
        // does nothing.
        var version = ++_aiVersion;
        _ = AfterAsync(AiStreamTimeout, () => { if (_aiVersion == version) EndAiStream(); });
    }

    void EndAiStream()
    {
        // Bumping the version cancels any timeout still pending for the stream that just ended.
        _aiVersion++;
        IsAiStreaming = false;
        AiStreamText = string.Empty;
    }



    void Rebuild(IEnumerable<MessageItemViewModel> items)
    {
        // OrderBy is stable, so items with the same CreatedAt keep their input order.
        var ordered = items.OrderBy(m => m.CreatedAt).ToList();
        Messages.Clear();
        foreach (var m in ordered)
            Append(m);
    }

    /// <summary>
    /// Runs again after a removal, because Append works out date and group flags only from the item
    /// before it.
    /// </summary>
    void Regroup() => Rebuild(Messages.ToList());

    void Append(MessageItemViewModel item)
    {
        ApplyTranslation(item);
        ApplyMessageState(item);
        // Only my own confirmed notes can be deleted, and never in read-only mode.
        item.CanDelete = item.IsNote && item.IsMine && !item.IsSending && !_context.IsReadOnly;
        var previous = Messages.Count > 0 ? Messages[^1] : null;

        var newDay = previous is null || previous.LocalDate != item.LocalDate;
        var groups = item.IsOwnBubble || item.IsOtherBubble || item.IsOwnFile;
        // A new day, a message kind that doesn't group, a different sender or a gap longer than
        // GroupingWindow starts a new group.
        var breaksGroup = newDay || !groups
                                 || previous!.SenderKey != item.SenderKey
                                 || item.CreatedAt - previous.CreatedAt > GroupingWindow;

        item.ShowDateSeparator = newDay;
        item.IsFirstInGroup = breaksGroup;
        item.IsLastInGroup = true;
        item.ShowSenderName = item.IsOtherBubble && breaksGroup;

        // A joining item takes the last-in-group flag from the item before it.
        if (previous is not null && !breaksGroup)
            previous.IsLastInGroup = false;

        Messages.Add(item);

        if (item.CanShowPreview)
            new FileActions(_context).LoadPreviewAsync(item);
    }


    /// <summary>
    /// Uses the current Mode, while CanComposeIn checks the mode a send captured.
    /// </summary>
    public bool CanCompose => Conversation is not null && !_context.IsReadOnly && (!IsReplyMode || !IsClosed);

    public string AttachToolTip => !IsNoteMode
        ? _context.UploadsDisabled ? L.UploadsDisabled : L.AttachFile
        : L.AttachOnlyInReplies;

    /// <summary>"Send" / "Save" — mirrors SendToolTip.</summary>
    public string SendText => IsNoteMode ? L.SaveNoteShort : L.SendShort;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTypingText))]
    public partial string? TypingText { get; private set; }

    public bool HasPendingSends => Messages.Any(m => m.IsSending || m.IsFailed) || Uploads.HasPending || HasPendingDictation;

    /// <summary>
    /// Re-reads the conversation header behind the transcript — the AI card after a
    /// resume that arrived over the wire and the handoff reason on takeover, transfer,
    /// reopen and close. Messages, notes and the composer draft are left untouched:
    /// this is not a load.
    ///
    /// Coalesced: at most one fetch running and one queued. A burst of header events
    /// is one fetch for the burst, and the one queued runs after the one in flight,
    /// so the last event always gets at least one fetch that starts after it.
    /// </summary>
    public Task ReloadHeaderAsync()
    {
        lock (_headerGate)
        {
            // While a fetch runs, every caller shares one queued task, so a burst of events costs
            // at most one fetch more.
            if (!_headerReload.IsCompleted) return _queuedHeaderReload ??= ReloadHeaderAfterAsync(_headerReload);
            return _headerReload = ReloadHeaderCoreAsync();
        }
    }

    private async Task LoadCoreAsync()
    {
        IsLoading = true;
        LoadError = null;
        _loadingHistory = true;
        _reactionsChangedDuringLoad = false;
        var loaded = false;
        try
        {
            // Both requests start before either is awaited, so they run at the same time, and the
            // header is applied before the history arrives.
            var headerTask = _context.Api.GetConversationAsync(Id);
            var historyTask = _context.Api.GetConversationHistoryAsync(Id, 1, BelvoLorApi.MaxMessagePageSize);
            var conversation = await headerTask;
            ApplyConversation(conversation);
            var history = await historyTask;
            var messages = history.Items;
            AcceptHistory(history);
            loaded = true;
            // Items the history doesn't contain are kept, such as pending sends and live arrivals.
            var existing = Messages.Where(m => messages.All(h => h.Id != m.Id)).ToList();
            var visitor = Title;
            Rebuild(messages.Select(m => MessageItemViewModel.FromMessage(m, _context.Me, visitor)).Concat(existing));
            Uploads.CompleteDelivered(Messages.Select(m => m.FileId).OfType<string>());
            _ = new FileActions(_context).LoadPreviewsAsync(Messages);
            // Marking read is skipped when the header reports no unread messages.
            if (Conversation?.UnreadCount > 0) await MarkReadAsync();
        }
        catch (Exception ex)
        {
            LoadError = ApiErrorText.Describe(ex).Message;
            // Clearing the task lets the next LoadAsync try again.
            _loadTask = null;
            _context.Report(ex);
        }
        finally
        {
            IsLoading = false;
            _loadingHistory = false;
        }
        // Runs only after a successful load, and only after _loadingHistory has been cleared.
        if (loaded) ReloadIfReactionsRaced();
    }

    public void OnAiStream(RealtimeEvent realtimeEvent)
    {
        switch (realtimeEvent.Event)
        {
            case "ai.stream.start":
                AiStreamText = string.Empty;
                IsAiStreaming = true;
                ScheduleAiTimeout();
                return;
            case "ai.stream.delta":
            {
                var delta = JsonFields.String(realtimeEvent.Data, "content") ??
                            JsonFields.String(realtimeEvent.Data, "delta") ?? string.Empty;
                // A delta that starts with the text so far is taken as a full snapshot; any other
                // delta is appended. With "Hel" shown, "Hello" replaces it, and "lo" appends to
                // give "Hello".
                AiStreamText = AiStreamText.Length > 0 && delta.StartsWith(AiStreamText, StringComparison.Ordinal)
                    ? delta : AiStreamText + delta;
                IsAiStreaming = true;
                ScheduleAiTimeout();
                return;
            }
            case "ai.stream.end":
                EndAiStream();
                return;
        }
    }

    public void UpdateVisitorPresence(string visitorId, string? status)
    {
        // A presence update counts only when it is for this conversation's visitor.
        if (Conversation is { } conversation && ConversationText.VisitorId(conversation) == visitorId)
            VisitorPresence = status ?? "offline";
    }

    public void Dispose()
    {
        // Cancelling _lifetime comes first, then the capabilities handler is detached and uploads
        // and dictation are stopped.
        _lifetime.Cancel();
        _context.CapabilitiesChanged -= OnCapabilitiesChanged;
        Uploads.Stop();
        CancelDictation();
    }

    [RelayCommand]
    private void SetReplyMode() => Mode = ComposerMode.Reply;

    [RelayCommand]
    private void SetNoteMode() => Mode = ComposerMode.Note;

    [RelayCommand]
    private async Task RetryAsync(MessageItemViewModel item)
    {
        // Only failed items are resent. The old item is removed and a new pending one is added at
        // the end through SendCoreAsync, carrying the old Copilot feedback.
        if (!item.IsFailed) return;
        Messages.Remove(item);
        Regroup();
        await SendCoreAsync(
            item.Kind == MessageKind.Note ? ComposerMode.Note : ComposerMode.Reply,
            item.Text!,
            item.CopilotFeedback);
    }

    private void DeliverFileMessage(Message message)
    {
        // A message whose id is already listed is not added again.
        if (Messages.All(m => m.Id != message.Id))
            Append(MessageItemViewModel.FromMessage(message, _context.Me, Title));
    }

    /// <summary>
    /// Reloads the history and reports whether the file is there now.
    /// </summary>
    private async Task<bool> ReloadAndFindFileAsync(string fileId)
    {
        // ReloadAsync waits for any load already running, so the file check reads the finished
        // list.
        await ReloadAsync();
        return Messages.Any(m => m.FileId == fileId);
    }

    private async Task AfterAsync(TimeSpan delay, Action action)
    {
        // The delay runs on _context.Time, and the action is posted to the UI thread because the
        // continuation may run on another thread.
        await Task.Delay(delay, _context.Time);
        _context.Ui.Post(action);
    }
}
