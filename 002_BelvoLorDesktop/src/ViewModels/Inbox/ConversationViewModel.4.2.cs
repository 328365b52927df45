using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels.Inbox;

public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{
    public string SendToolTip => IsNoteMode ? L.SaveNote : L.SendReply;

    /// <summary>
    /// Notes stay allowed on a closed conversation. Only replies are blocked.
    /// </summary>
    public bool CanCompose => Conversation is not null && !_context.IsReadOnly && (!IsReplyMode || !IsClosed);
    public bool CanAttach => CanCompose && IsReplyMode && !_context.UploadsDisabled;
    public string AttachToolTip => !IsNoteMode
        ? _context.UploadsDisabled ? L.UploadsDisabled : L.AttachFile
        : L.AttachOnlyInReplies;

    public bool ShowAiActiveHint => IsReplyMode && OffersTakeOver && IsAiActive;
    public bool ShowNoteOnlyHint => IsNoteMode && !HasPlaceholders;
    /// <summary>"Send" / "Save" — mirrors SendToolTip.</summary>
    public string SendText => IsNoteMode ? L.SaveNoteShort : L.SendShort;

    public bool ShowClosedHint => IsReplyMode && IsClosed && !_context.IsReadOnly;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTypingText))]
    public partial string? TypingText { get; private set; }

    public bool HasTypingText => TypingText is not null;

    [ObservableProperty]
    public partial bool IsAiStreaming { get; private set; }

    [ObservableProperty]
    public partial string? AiStreamText { get; private set; }

    /// <summary>
    /// Failed sends count as pending, as do uploads in progress and an active dictation.
    /// </summary>
    public bool HasPendingSends => Messages.Any(m => m.IsSending || m.IsFailed) || Uploads.HasPending || HasPendingDictation;

    /// <summary>
    /// Begins the first load. Later calls share the same load.
    /// </summary>
    public Task LoadAsync() => _loadTask ??= LoadCoreAsync();

    public async Task ReloadAsync()
    {
        var previousLoad = _loadTask;
        // An in-flight load is awaited before a new one starts, so two loads never rebuild the
        // list at the same time.
        if (previousLoad is not null && !previousLoad.IsCompleted) await previousLoad;
        _loadTask = LoadCoreAsync();
        await _loadTask;
    }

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
            // Coalesces header reloads. While a fetch is running, every caller gets the same
            // queued task, so a burst of events adds at most one more fetch.
            if (!_headerReload.IsCompleted) return _queuedHeaderReload ??= ReloadHeaderAfterAsync(_headerReload);
            return _headerReload = ReloadHeaderCoreAsync();
        }
    }

    private async Task ReloadHeaderAfterAsync(Task running)
    {
        await running;
        Task next;
        lock (_headerGate)
        {
            // The queue is cleared before the next fetch starts. An event after this point queues
            // behind this fetch and does not merge into a fetch that has already been sent.
            _queuedHeaderReload = null;
            next = _headerReload = ReloadHeaderCoreAsync();
        }
        await next;
    }

    private async Task ReloadHeaderCoreAsync()
    {
        try { ApplyConversation(await _context.Api.GetConversationAsync(Id)); }
        catch (Exception ex) { _context.Report(ex); }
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
            // Both requests start before either is awaited so they run at the same time. The
            // header is applied first because history items are built with the visitor name taken
            // from Title.
            var headerTask = _context.Api.GetConversationAsync(Id);
            var historyTask = _context.Api.GetConversationHistoryAsync(Id, 1, 500);
            var conversation = await headerTask;
            ApplyConversation(conversation);
            var history = await historyTask;
            var messages = history.Items;
            AcceptHistory(history);
            loaded = true;
            // Items not in the fetched history, such as pending sends or live messages that
            // arrived during the load, are kept and merged into the rebuilt list.
            var existing = Messages.Where(m => messages.All(h => h.Id != m.Id)).ToList();
            var visitor = Title;
            Rebuild(messages.Select(m => MessageItemViewModel.FromMessage(m, _context.Me, visitor)).Concat(existing));
            Uploads.CompleteDelivered(Messages.Select(m => m.FileId).OfType<string>());
            _ = new FileActions(_context).LoadPreviewsAsync(Messages);
            if (Conversation?.UnreadCount > 0) await MarkReadAsync();
        }
        catch (Exception ex)
        {
            LoadError = ApiErrorText.Describe(ex).Message;
            // Clearing the cached task lets the next LoadAsync call try again instead of returning
            // the failed load.
            _loadTask = null;
            _context.Report(ex);
        }
        finally
        {
            IsLoading = false;
            _loadingHistory = false;
        }
        // Runs after the finally block, so _loadingHistory is already false when the reaction race
        // check runs.
        if (loaded) ReloadIfReactionsRaced();
    }

    private void ApplyConversation(Conversation conversation)
    {
        // The flag is true only while the header fields are assigned, which marks these changes as
        // coming from the server.
        _applyingHeader = true;
        Conversation = conversation;
        VisitorPresence = conversation.VisitorPresence ?? "offline";
        SelectedPriority = PriorityOptions.FirstOrDefault(p => p.Value == conversation.Priority);
        _applyingHeader = false;
        NotifyStates();
        ConversationChanged?.Invoke(this, conversation);
    }

    /// <summary>
    /// A message broadcast for the open conversation. Outgoing echoes carry no client
    /// marker, so they are matched to the pending item by body.
    /// </summary>
    public void ReceiveLive(Message message)
    {
        // The upload is completed before the duplicate check, so a message that is already shown
        // still clears its pending upload.
        if (JsonFields.String(message.Metadata, "file_id") is { } fileId)
            Uploads.CompleteDelivered([fileId]);

        if (Messages.Any(m => m.Id == message.Id)) return;
        var item = MessageItemViewModel.FromMessage(message, _context.Me, Title);
        // Echoes are matched by kind and exact text to the first item still sending. Two identical
        // pending texts are confirmed in the order they were appended.
        if (item.IsMine && Messages.FirstOrDefault(m => m.IsSending && m.Kind == item.Kind && m.Text == item.Text) is { } pending)
        {
            pending.Confirm(message.Id, message.CreatedAt);
            ApplyMessageState(pending);
            return;
        }

        if (item.Kind == MessageKind.Visitor) SetTypingText(null);
        if (item.Kind == MessageKind.Bot) EndAiStream();
        Append(item);
        // These events change the header (AI state, handoff reason or assignee), so the header is
        // fetched again; the transcript is not reloaded.
        if (message.ContentType is "agent_takeover" or "ai_resumed" or "handoff_reason"
                or "conversation_transferred" or "conversation_reopened"
            || message.SenderType == "system" && HandoffKeys.Contains(message.Content))
            _ = ReloadHeaderAsync();
        if (!item.IsMine) _ = MarkReadAsync();
    }

    public void SetTyping(BelvoLor.Client.Realtime.TypingEvent typing)
    {
        if (typing.SenderType == "agent")
        {
            // The agent's own typing echoes are ignored.
            if (_context.Me.Is(typing.SenderId)) return;
            SetTypingText(typing.IsTyping ? L.ColleagueTyping : null);
            return;
        }
        SetTypingText(typing.IsTyping
            ? typing.Preview is { Length: > 0 } preview ? L.VisitorTypingPreview(Title, preview) : L.VisitorTyping(Title)
            : null);
    }

    public void OnAiStream(RealtimeEvent realtimeEvent)
    {
        switch (realtimeEvent.Event)
        {
            case "ai.stream.start":
                // A new stream starts from empty text, which drops any text left over from an
                // earlier stream.
                AiStreamText = string.Empty;
                IsAiStreaming = true;
                ScheduleAiTimeout();
                return;
            case "ai.stream.delta":
            {
                var delta = JsonFields.String(realtimeEvent.Data, "content") ??
                            JsonFields.String(realtimeEvent.Data, "delta") ?? string.Empty;
                // Deltas may be cumulative or incremental. With "Hel" shown, "Hello" replaces it
                // and "lo" is appended, giving "Hello" either way. The length check matters
                // because every string starts with an empty string.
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
        if (Conversation is { } conversation && ConversationText.VisitorId(conversation) == visitorId)
            VisitorPresence = status ?? "offline";
    }

    public void Dispose()
    {
        _lifetime.Cancel();
        _context.CapabilitiesChanged -= OnCapabilitiesChanged;
        Uploads.Stop();
        CancelDictation();
    }

    [RelayCommand]
    private void SetReplyMode() => Mode = ComposerMode.Reply;

    [RelayCommand]
    private void SetNoteMode() => Mode = ComposerMode.Note;

    [RelayCommand(CanExecute = nameof(CanSend), AllowConcurrentExecutions = true)]
    private async Task SendAsync()
    {
        var mode = Mode;
        var text = DraftText.Trim();
        // The mode is captured before any await. Trimmed text that is empty or longer than 10,000
        // characters is dropped without a message.
        if (text.Length == 0 || text.Length > 10_000 || !CanComposeIn(mode)) return;
        var feedback = mode == ComposerMode.Reply
            ? _copilotFeedback.TakeForReply(text)
            : Array.Empty<CopilotFeedbackItem>();
        if (mode != ComposerMode.Reply) _copilotFeedback.Discard();
        // The flag is true only while the draft is cleared, which marks this clear as part of a
        // send.
        _sendingDraft = true;
        DraftText = string.Empty;
        _sendingDraft = false;
        await SendCoreAsync(mode, text, feedback);
    }

    private bool CanSend() => CanCompose && !string.IsNullOrWhiteSpace(DraftText) && !ShowDictationRow;

    [RelayCommand]
    private async Task RetryAsync(MessageItemViewModel item)
    {
        if (!item.IsFailed) return;
        // The failed item is removed and the text is sent again as a new pending item, keeping its
        // copilot feedback.
        Messages.Remove(item);
        Regroup();
        await SendCoreAsync(
            item.Kind == MessageKind.Note ? ComposerMode.Note : ComposerMode.Reply,
            item.Text!,
            item.CopilotFeedback);
    }

    [RelayCommand]
    private async Task DeleteNoteAsync(MessageItemViewModel item)
    {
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
    private async Task AttachAsync()
    {
        var picked = await _context.Dialogs.PickFilesAsync();
        // CanAttach is checked again because the state can change while the file picker is open.
        if (picked.Count > 0 && CanAttach) Uploads.Add(picked);
    }

    [RelayCommand]
    private void DropFiles(FileDrop drop)
    {
        if (drop.Files.Count > 0)
        {
            if (CanAttach) Uploads.Add(drop.Files);
            else if (CanCompose && IsNoteMode) _context.Report(new UserMessageException(L.AttachOnlyInReplies));
            else if (_context.UploadsDisabled) _context.Report(new UserMessageException(L.UploadsDisabled));
        }
        if (drop.HadUnsupportedItems) _context.Report(new UserMessageException(L.DropNotSupported));
    }

    [RelayCommand]
    private void RetryUpload(UploadItemViewModel item) => Uploads.Retry(item);

    [RelayCommand]
    private void DismissUpload(UploadItemViewModel item) => Uploads.Dismiss(item);

    [RelayCommand]
    private Task OpenFileAsync(MessageItemViewModel item) => new FileActions(_context).OpenAsync(item);

    [RelayCommand]
    private Task SaveFileAsync(MessageItemViewModel item) => new FileActions(_context).SaveAsync(item);

    [RelayCommand]
    private void SetPriority(PriorityOption option) => SelectedPriority = option;

    [RelayCommand(CanExecute = nameof(CanTakeOver))]
    private Task TakeOverAsync() => RunActionAsync(() => _context.Api.TakeOverConversationAsync(Id), L.AlreadyTakenOver);

    [RelayCommand(CanExecute = nameof(CanResumeAi))]
    private Task ResumeAiAsync() => RunActionAsync(() => _context.Api.ResumeAiAsync(Id));

    [RelayCommand(CanExecute = nameof(CanAssignToMe))]
    private Task AssignToMeAsync()
    {
        var assignee = Conversation?.AssignedUserId;
        // Reassigning away from another agent needs confirmation. An unassigned conversation, or
        // one already assigned to this agent, is assigned directly.
        if (assignee is not null && !_context.Me.Is(assignee))
        {
            AssignConfirmationText = L.ConfirmAssignQuestion(ConversationText.PersonName(Conversation!.AssignedUser) ?? L.Agent);
            CancelTransfer();
            ShowAssignConfirmation = true;
            return Task.CompletedTask;
        }
        return RunActionAsync(() => _context.Api.AssignConversationAsync(Id, _context.Me.AssignmentId));
    }

    [RelayCommand]
    private Task ConfirmAssignAsync()
    {
        ShowAssignConfirmation = false;
        return RunActionAsync(() => _context.Api.AssignConversationAsync(Id, _context.Me.AssignmentId));
    }

    [RelayCommand]
    private void CancelAssign() => ShowAssignConfirmation = false;

    [RelayCommand(CanExecute = nameof(CanClose))]
    private Task CloseAsync() => RunActionAsync(() => _context.Api.CloseConversationAsync(Id));

    [RelayCommand(CanExecute = nameof(CanReopen))]
    private Task ReopenAsync() => RunActionAsync(() => _context.Api.ReopenConversationAsync(Id));

    private void OnCapabilitiesChanged(object? sender, EventArgs e) => NotifyStates();

    private bool CanComposeIn(ComposerMode mode) => Conversation is not null && !_context.IsReadOnly && (mode != ComposerMode.Reply || !IsClosed);

    private void DeliverFileMessage(Message message)
    {
        if (Messages.All(m => m.Id != message.Id))
            Append(MessageItemViewModel.FromMessage(message, _context.Me, Title));
    }
    /// <summary>
    /// Reloads the history and reports whether the file is there now.
    /// </summary>
    private async Task<bool> ReloadAndFindFileAsync(string fileId)
    {
        await ReloadAsync();
        return Messages.Any(m => m.FileId == fileId);
    }

    private async Task SendCoreAsync(ComposerMode mode, string text, IReadOnlyList<CopilotFeedbackItem>? feedback = null)
    {
        var kind = mode == ComposerMode.Note ? MessageKind.Note : MessageKind.Agent;
        var pending = MessageItemViewModel.Pending(kind, text, _context.Me, _context.Time.GetUtcNow());
        pending.CopilotFeedback = feedback ?? Array.Empty<CopilotFeedbackItem>();
        pending.CanDelete = false;
        Append(pending);
        try
        {
            if (mode == ComposerMode.Note)
            {
                // The note endpoint returns the note itself; refresh only the
                // conversation's notes rather than the whole history.
                var added = await _context.Api.AddNoteAsync(Id, text);
                await RefreshNotesAsync(pending, added);
                return;
            }
            var sent = await _context.Api.SendMessageAsync(Id, text);
            SendCopilotFeedback(pending.CopilotFeedback);
            pending.CopilotFeedback = Array.Empty<CopilotFeedbackItem>();
            // The live echo may already have confirmed this item in ReceiveLive. In that case it
            // is not confirmed a second time.
            if (pending.IsSending)
            {
                // When the response is null, the item keeps its local id and timestamp.
                pending.Confirm(sent?.Id ?? pending.Id, sent?.CreatedAt ?? pending.CreatedAt);
                ApplyMessageState(pending);
            }
            // If the echo was appended as a separate item with the same id, that copy is removed
            // and the pending item stays.
            if (Messages.FirstOrDefault(m => !ReferenceEquals(m, pending) && m.Id == pending.Id) is { } live)
            {
                Messages.Remove(live);
                Regroup();
            }
        }
        catch (Exception ex)
        {
            pending.DeliveryState = MessageDeliveryState.Failed;
            _context.Report(ex);
        }
    }

    private async Task RefreshNotesAsync(MessageItemViewModel pending, Note? added)
    {
        var notes = await _context.Api.GetNotesAsync(Id);
        // The note is matched by the returned id first. Otherwise the last note with the same text
        // that is not yet shown is used.
        var saved = notes.FirstOrDefault(n => n.Id == added?.Id)
            ?? notes.LastOrDefault(n => n.Content == pending.Text && Messages.All(m => m.Id != n.Id));
        if (pending.IsSending) pending.Confirm(saved?.Id ?? added?.Id ?? pending.Id, saved?.CreatedAt ?? pending.CreatedAt);
        pending.CanDelete = !_context.IsReadOnly;

        // Notes added elsewhere that are not in the list yet are merged in, sorted by time.
        var newNotes = notes.Where(n => Messages.All(m => m.Id != n.Id))
            .Select(n => MessageItemViewModel.FromMessage(n.ToMessage(), _context.Me, Title))
            .ToList();
        if (newNotes.Count > 0) Rebuild(Messages.Concat(newNotes));
    }

    private async Task MarkReadAsync()
    {
        try
        {
            await _context.Api.MarkMessagesReadAsync(Id);
            MarkedRead?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
        }
    }

    private void SetTypingText(string? text)
    {
        TypingText = text;
        // Each call bumps the version, so only the most recent non-null text can be cleared by its
        // expiry timer.
        var version = ++_typingVersion;
        if (text is null) return;
        _ = AfterAsync(TypingExpiry, () => { if (_typingVersion == version) TypingText = null; });
    }

    private void ScheduleAiTimeout()
    {
        // Each start or delta restarts the timeout. Only the newest timer can end the stream.
        var version = ++_aiVersion;
        _ = AfterAsync(AiStreamTimeout, () => { if (_aiVersion == version) EndAiStream(); });
    }

    private void EndAiStream()
    {
        // Bumping the version cancels any timeout still waiting.
        _aiVersion++;
        IsAiStreaming = false;
        AiStreamText = string.Empty;
    }

    private async Task AfterAsync(TimeSpan delay, Action action)
    {
        await Task.Delay(delay, _context.Time);
        // The action is posted to the UI dispatcher because the code after the delay is not
        // guaranteed to run on the UI thread.
        _context.Ui.Post(action);
    }

    private void Rebuild(IEnumerable<MessageItemViewModel> items)
    {
        // OrderBy is stable, so items with the same timestamp keep their input order.
        var ordered = items.OrderBy(m => m.CreatedAt).ToList();
        Messages.Clear();
        foreach (var item in ordered) Append(item);
    }

    private void Regroup() => Rebuild(Messages.ToList());

    private void Append(MessageItemViewModel item)
    {
        ApplyTranslation(item);
        ApplyMessageState(item);
        // Pending notes cannot be targeted yet.
        item.CanDelete = item.IsNote && item.IsMine && !item.IsSending && !_context.IsReadOnly;
        var previous = Messages.Count > 0 ? Messages[^1] : null;
        // Grouping applies only to bubble rows and own files.
        var hasRun = item.IsOwnBubble || item.IsOtherBubble || item.IsOwnFile;
        // A new group starts on the first item, on a date change, on a row type that does not
        // group, on a sender change, or after a gap longer than GroupingWindow.
        var startsGroup = previous is null || previous.LocalDate != item.LocalDate || !hasRun
            || previous.SenderKey != item.SenderKey || item.CreatedAt - previous.CreatedAt > GroupingWindow;
        item.ShowDateSeparator = previous is null || previous.LocalDate != item.LocalDate;
        item.IsFirstInGroup = startsGroup;
        item.IsLastInGroup = true;
        item.ShowSenderName = item.IsOtherBubble && startsGroup;
        // The previous item stops being last only when this item joins its group.
        if (previous is not null && !startsGroup) previous.IsLastInGroup = false;
        Messages.Add(item);
        if (item.CanShowPreview) _ = new FileActions(_context).LoadPreviewAsync(item);
    }
}
