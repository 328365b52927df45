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
using BelvoLor.Desktop.ViewModels.Portal;

namespace BelvoLor.Desktop.ViewModels.Inbox;

public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{
    public string SendToolTip => IsNoteMode ? L.SaveNote : L.SendReply;
    public bool CanCompose => Conversation is not null && !_context.IsReadOnly && (IsReplyMode == false || IsClosed == false);
    public bool CanAttach => CanCompose && IsReplyMode && !_context.UploadsDisabled;

    public string AttachToolTip => IsNoteMode ? L.AttachOnlyInReplies : _context.UploadsDisabled ? L.UploadsDisabled : L.AttachFile;

    public bool ShowAiActiveHint => IsReplyMode && OffersTakeOver && IsAiActive;

    public bool ShowNoteOnlyHint => IsNoteMode && !HasPlaceholders;

    public string SendText => IsNoteMode ? L.SaveNoteShort : L.SendShort;
    public bool ShowClosedHint => IsReplyMode && IsClosed && !_context.IsReadOnly;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTypingText))]
    public partial string? TypingText { get; private set; }

    public bool HasTypingText => TypingText is not null;

    [ObservableProperty]
    public partial bool IsAiStreaming { get; private set; }

    [ObservableProperty]
    public partial string? AiStreamText { get; private set; }

    public bool HasPendingSends => Messages.Any(m => m.IsSending || m.IsFailed) || Uploads.HasPending || HasPendingDictation;

    /// <summary>
    /// Callers share one load task, so repeated calls start only one fetch. A failed load clears
    /// the task so the next call retries.
    /// </summary>
    public Task LoadAsync() => _loadTask ??= LoadCoreAsync();

    public async Task ReloadAsync()
    {
        // A new load starts only after the running one ends, so two loads never rebuild Messages
        // at the same time.
        var running = _loadTask;
        if (running is not null && !running.IsCompleted)
            await running;
        _loadTask = LoadCoreAsync();
        await _loadTask;
    }

    public Task ReloadHeaderAsync()
    {
        lock (_headerGate)
        {
            // At most one header fetch runs and at most one more waits. Every call made during a
            // fetch shares the same queued task.
            if (_headerReload.IsCompleted)
                return _headerReload = ReloadHeaderCoreAsync();
            return _queuedHeaderReload ??= ReloadHeaderAfterAsync(_headerReload);
        }
    }

    async Task ReloadHeaderAfterAsync(Task running)
    {
        await running;

        Task reload;
        lock (_headerGate)
        {
            // The slot is cleared under the lock before the next fetch starts, so calls arriving
            // after this point queue behind the new fetch.
            _queuedHeaderReload = null;
            reload = _headerReload = ReloadHeaderCoreAsync();
        }
        await reload;
    }

    async Task ReloadHeaderCoreAsync() {
        try {
            var conversation = await _context.Api.GetConversationAsync(Id);
            ApplyConversation(conversation);
        } catch (Exception ex) { _context.Report(ex); }
    }

    async Task LoadCoreAsync()
    {
        IsLoading = true;
        LoadError = null;
        _loadingHistory = true;
        _reactionsChangedDuringLoad = false;
        var loaded = false;
        try
        {
            // Both requests start before either is awaited, so they run in parallel. The header is
            // applied first because the visitor name below is read from Title.
            var conversationTask = _context.Api.GetConversationAsync(Id);
            var historyTask = _context.Api.GetConversationHistoryAsync(Id, 1, 500);

            var conversation = await conversationTask;
            ApplyConversation(conversation);

            var history = await historyTask;
            IReadOnlyList<Message> messages = history.Items;
            AcceptHistory(history);
            loaded = true;

            // Keep items that are already shown but not part of the fetched history.
            var existing = Messages.Where(m => messages.All(h => h.Id != m.Id)).ToList();
            var visitor = Title;
            Rebuild(messages.Select(m => MessageItemViewModel.FromMessage(m, _context.Me, visitor)).Concat(existing));
            Uploads.CompleteDelivered(Messages.Select(m => m.FileId).OfType<string>());
            new FileActions(_context).LoadPreviewsAsync(Messages);

            if (Conversation?.UnreadCount > 0)
                await MarkReadAsync();
        }
        catch (Exception ex) { LoadError = ApiErrorText.Describe(ex).Message; _loadTask = null; _context.Report(ex); }
        finally { IsLoading = false; _loadingHistory = false; }
        // Runs only after a successful load, once _loadingHistory is false again.
        if (loaded)
            ReloadIfReactionsRaced();
    }

    void ApplyConversation(Conversation conversation)
    {
        // The flag is true only while these three properties are assigned. NotifyStates and the
        // event run after it is cleared.
        _applyingHeader = true;
        Conversation = conversation;
        // A missing presence is shown as offline.
        VisitorPresence = conversation.VisitorPresence ?? "offline";
        // A priority that isn't in PriorityOptions leaves no option selected.
        SelectedPriority = PriorityOptions.FirstOrDefault(p => p.Value == conversation.Priority);
        _applyingHeader = false;
        NotifyStates();
        ConversationChanged?.Invoke(this, conversation);
    }

    [RelayCommand] void SetReplyMode() => Mode = ComposerMode.Reply;
    [RelayCommand] void SetNoteMode() => Mode = ComposerMode.Note;

    [RelayCommand(CanExecute = nameof(CanSend), AllowConcurrentExecutions = true)]
    async Task SendAsync()
    {
        // The mode is captured now, so switching modes while a send is in flight doesn't change
        // what it is sent as.
        var mode = Mode;
        var text = DraftText.Trim();
        // Empty text or text over 10000 characters after trimming is silently dropped.
        if (text.Length == 0 || text.Length > 10000 || !CanComposeIn(mode))
            return;

        IReadOnlyList<CopilotFeedbackItem> feedback = Array.Empty<CopilotFeedbackItem>();
        // Only replies carry copilot feedback. Saving a note discards it.
        if (mode == ComposerMode.Reply)
            feedback = _copilotFeedback.TakeForReply(text);
        else
            _copilotFeedback.Discard();

        _sendingDraft = true;
        // The draft is cleared before awaiting the send so the agent can keep typing. Sends may
        // overlap because concurrent executions are allowed.
        DraftText = string.Empty;
        _sendingDraft = false;
        await SendCoreAsync(mode, text, feedback);
    }

    bool CanSend() => CanCompose && !string.IsNullOrWhiteSpace(DraftText) && !ShowDictationRow;

    [RelayCommand]
    async Task RetryAsync(MessageItemViewModel item)
    {
        if (!item.IsFailed) return;
        // The failed item is replaced by a new pending item with the same text and feedback.
        Messages.Remove(item);
        Regroup();
        await SendCoreAsync(item.Kind == MessageKind.Note ? ComposerMode.Note : ComposerMode.Reply, item.Text, item.CopilotFeedback);
    }

    [RelayCommand]
    async Task DeleteNoteAsync(MessageItemViewModel item)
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
    async Task AttachAsync()
    {
        var files = await _context.Dialogs.PickFilesAsync();
        // CanAttach is checked again because the state may change while the picker is open.
        if (files.Count > 0 && CanAttach)
            Uploads.Add(files);
    }

    [RelayCommand]
    void DropFiles(FileDrop drop)
    {
        if (drop.Files.Count > 0)
        {
            if (CanAttach) Uploads.Add(drop.Files);
            else if (CanCompose && IsNoteMode) _context.Report(new UserMessageException(L.AttachOnlyInReplies));
            else if (_context.UploadsDisabled) _context.Report(new UserMessageException(L.UploadsDisabled));
        }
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
        // Taking a chat that belongs to someone else asks for confirmation first. Unassigned chats
        // and own chats are assigned directly.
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
        return RunActionAsync(() => _context.Api.AssignConversationAsync(Id, _context.Me.AssignmentId));
    }

    [RelayCommand]
    void CancelAssign() => ShowAssignConfirmation = false;

    [RelayCommand(CanExecute = nameof(CanClose))]
    Task CloseAsync() => RunActionAsync(() => _context.Api.CloseConversationAsync(Id));

    [RelayCommand(CanExecute = nameof(CanReopen))]
    Task ReopenAsync() => RunActionAsync(() => _context.Api.ReopenConversationAsync(Id));

    void OnCapabilitiesChanged(object? sender, EventArgs e) => NotifyStates();

    /// <summary>
    /// Checks the captured mode rather than the current Mode.
    /// </summary>
    bool CanComposeIn(ComposerMode mode) => Conversation is not null && !_context.IsReadOnly && (mode != ComposerMode.Reply || IsClosed == false);

    void DeliverFileMessage(Message message) {
        if (Messages.All(m => m.Id != message.Id))
            Append(MessageItemViewModel.FromMessage(message, _context.Me, Title));
    }

    async Task<bool> ReloadAndFindFileAsync(string fileId) {
        await ReloadAsync();
        return Messages.Any(m => m.FileId == fileId);
    }

    async Task SendCoreAsync(ComposerMode mode, string text, IReadOnlyList<CopilotFeedbackItem>? feedback = null)
    {
        var kind = mode == ComposerMode.Note ? MessageKind.Note : MessageKind.Agent;
        var pending = MessageItemViewModel.Pending(kind, text, _context.Me, _context.Time.GetUtcNow());
        pending.CopilotFeedback = feedback ?? [];
        // A pending item cannot be deleted until it is confirmed.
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
                SendCopilotFeedback(pending.CopilotFeedback);
                pending.CopilotFeedback = [];
                // A live echo from ReceiveLive may already have confirmed this item. In that case
                // the id and time it set are kept.
                if (pending.IsSending)
                {
                    // If the response is null, the pending id and timestamp stay.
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
            // The item stays in the list so RetryAsync can resend it.
            pending.DeliveryState = MessageDeliveryState.Failed;
            _context.Report(ex);
        }
    }

    async Task RefreshNotesAsync(MessageItemViewModel pending, Note? added)
    {
        var notes = await _context.Api.GetNotesAsync(Id);
        // The note with the id returned by the API is preferred. Otherwise the newest note with
        // the same text that isn't shown yet is used.
        var confirmed = notes.FirstOrDefault(n => n.Id == added?.Id)
                        ?? notes.LastOrDefault(n => n.Content == pending.Text && Messages.All(m => m.Id != n.Id));
        if (pending.IsSending)
            pending.Confirm(confirmed?.Id ?? added?.Id ?? pending.Id, confirmed?.CreatedAt ?? pending.CreatedAt);
        pending.CanDelete = !_context.IsReadOnly;
        // Notes from the server that aren't shown yet are merged and re-sorted by time.
        var others = notes.Where(n => Messages.All(m => m.Id != n.Id))
            .Select(n => MessageItemViewModel.FromMessage(n.ToMessage(), _context.Me, Title))
            .ToList();
        if (others.Count > 0)
            Rebuild(Messages.Concat(others));
    }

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
        // Upload completion runs before the duplicate check, so a file message that is already
        // shown still finishes its upload entry.
        var fileId = JsonFields.String(message.Metadata, "file_id");
        if (fileId is not null)
            Uploads.CompleteDelivered([fileId]);
        if (Messages.Any(m => m.Id == message.Id)) return;
        var item = MessageItemViewModel.FromMessage(message, _context.Me, Title);

        if (item.IsMine)
        {
            // Own messages that are still sending are matched by kind and text. With duplicate
            // texts, the earliest pending item gets confirmed.
            var pending = Messages.FirstOrDefault(m => m.IsSending && m.Kind == item.Kind && m.Text == item.Text);
            if (pending is not null)
            {
                pending.Confirm(message.Id, message.CreatedAt);
                ApplyMessageState(pending);
                return;
            }
        }

        // A visitor message ends the typing indicator, and a bot message ends the streamed
        // preview.
        if (item.Kind == MessageKind.Visitor)
            SetTypingText(null);
        if (item.Kind == MessageKind.Bot)
            EndAiStream();
        Append(item);

        // These messages change the conversation state, so the header is fetched again.
        if (message.ContentType is "agent_takeover" or "ai_resumed" or "handoff_reason"
            or "conversation_transferred" or "conversation_reopened"
            || (message.SenderType == "system" && HandoffKeys.Contains(message.Content)))
            _ = ReloadHeaderAsync();

        if (!item.IsMine)
            _ = MarkReadAsync();
    }

    public void SetTyping(TypingEvent typing)
    {
        if (typing.SenderType == "agent")
        {
            // Typing events from the agent themselves are ignored.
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
        // Each update bumps the version. An expiry timer only clears the text if no newer update
        // arrived after it was scheduled.
        var version = ++_typingVersion;
        if (text is null) return;
        _ = AfterAsync(TypingExpiry, () => { if (_typingVersion == version) TypingText = null; });
    }

    public void OnAiStream(RealtimeEvent realtimeEvent)
    {
        switch (realtimeEvent.Event)
        {
            case "ai.stream.start":
                AiStreamText = string.Empty;
                IsAiStreaming = true;
                ScheduleAiTimeout();
                break;

            case "ai.stream.delta":
                var chunk = JsonFields.String(realtimeEvent.Data, "content") ?? JsonFields.String(realtimeEvent.Data, "delta") ?? string.Empty;
                // Some deltas carry the whole text so far and others only the new part. A chunk
                // that starts with the current text replaces it, otherwise it is appended. From
                // "Hel", chunk "Hello" gives "Hello" and chunk "lo" gives "Hello". The length
                // check is needed because every string starts with an empty one.
                AiStreamText = AiStreamText!.Length > 0 && chunk.StartsWith(AiStreamText, StringComparison.Ordinal)
                    ? chunk
                    : AiStreamText + chunk;
                IsAiStreaming = true;
                ScheduleAiTimeout();
                break;

            case "ai.stream.end":
                EndAiStream();
                break;
        }
    }

    void ScheduleAiTimeout()
    {
        // Every start or delta restarts the timeout. Older timers see a stale version and do
        // nothing.
        var version = ++_aiVersion;
        _ = AfterAsync(AiStreamTimeout, () => { if (_aiVersion == version) EndAiStream(); });
    }

    void EndAiStream()
    {
        // Bumping the version cancels any pending timeout.
        _aiVersion++;
        IsAiStreaming = false;
        AiStreamText = string.Empty;
    }

    public void UpdateVisitorPresence(string visitorId, string status)
    {
        var visitor = Conversation;
        if (visitor is not null && ConversationText.VisitorId(visitor) == visitorId)
            VisitorPresence = status ?? "offline";
    }

    async Task AfterAsync(TimeSpan delay, Action action)
    {
        // The delay uses the context time provider, and the action is posted to the UI thread.
        await Task.Delay(delay, _context.Time);
        _context.Ui.Post(action);
    }

    void Rebuild(IEnumerable<MessageItemViewModel> items)
    {
        // OrderBy is stable, so items with equal timestamps keep their input order.
        var ordered = items.OrderBy(m => m.CreatedAt).ToList();
        Messages.Clear();
        foreach (var m in ordered)
            Append(m);
    }

    /// <summary>
    /// Regrouping recomputes date separators and grouping flags after an item is removed.
    /// </summary>
    void Regroup() => Rebuild(Messages.ToList());

    void Append(MessageItemViewModel item)
    {
        ApplyTranslation(item);
        ApplyMessageState(item);
        // Recomputed on every Append, so a confirmed note becomes deletable when the list is
        // rebuilt.
        item.CanDelete = item.IsNote && item.IsMine && !item.IsSending && !_context.IsReadOnly;
        var previous = Messages.Count > 0 ? Messages[^1] : null;

        var newDay = previous is null || previous.LocalDate != item.LocalDate;
        var groups = item.IsOwnBubble || item.IsOtherBubble || item.IsOwnFile;
        // A group breaks on a new day, on a non-bubble item, on a different sender, or on a gap
        // longer than GroupingWindow.
        var breaksGroup = newDay || !groups
                                 || previous!.SenderKey != item.SenderKey
                                 || item.CreatedAt - previous.CreatedAt > GroupingWindow;

        item.ShowDateSeparator = newDay;
        item.IsFirstInGroup = breaksGroup;
        item.IsLastInGroup = true;
        item.ShowSenderName = item.IsOtherBubble && breaksGroup;

        // The previous item stops being last only when this item joins its group.
        if (previous is not null && !breaksGroup)
            previous.IsLastInGroup = false;

        Messages.Add(item);

        if (item.CanShowPreview)
            new FileActions(_context).LoadPreviewAsync(item);
    }

    public void Dispose() {
        _lifetime.Cancel();
        _context.CapabilitiesChanged -= OnCapabilitiesChanged;
        Uploads.Stop();
        CancelDictation();
    }
}
