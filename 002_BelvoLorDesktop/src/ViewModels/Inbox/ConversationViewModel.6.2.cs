using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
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
    [ObservableProperty]
    public partial bool ShowClosedUndo { get; private set; }

    [ObservableProperty]
    public partial string KnowledgeSearchText { get; set; }

    [ObservableProperty]
    public partial bool IsKnowledgeBusy { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasKnowledgeNotice))]
    public partial string? KnowledgeNotice { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasKnowledgePreview), nameof(ShowKnowledgeList), nameof(CanInsertKnowledge))]
    public partial KnowledgePreviewViewModel? KnowledgePreview { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCopilotSourcePreview), nameof(CanInsertCopilotSource))]
    public partial KnowledgePreviewViewModel? CopilotSourcePreview { get; private set; }

    public bool HasKnowledgeNotice => KnowledgeNotice is not null;

    public bool HasKnowledgePreview => KnowledgePreview is not null;

    public bool ShowKnowledgeList => KnowledgePreview is null && !_context.KnowledgeBase.IsLocked;

    public bool HasCopilotSourcePreview => CopilotSourcePreview is not null;

    public bool HasKnowledgeArticles => KnowledgeArticles.Count > 0;
    public bool HasKnowledgeSnippets => KnowledgeSnippets.Count > 0;
    public bool IsKnowledgeEmpty { get; private set; }

    public bool OffersKnowledge => Conversation is not null;

    public bool CanOpenKnowledge => OffersKnowledge && !_context.KnowledgeBase.IsLocked;

    public string KnowledgeToolTip => _context.KnowledgeBase.IsLocked ? L.KnowledgeNotInPlan : L.KnowledgeBase;

    public bool CanInsertKnowledge => CanCompose && (KnowledgePreview?.CanInsert ?? false);

    public bool CanInsertCopilotSource => CanCompose && (CopilotSourcePreview?.CanInsert ?? false);

    [RelayCommand(CanExecute = nameof(CanOpenKnowledge))]
    private async Task OpenKnowledgeAsync()
    {
        KnowledgePreview = null;
        KnowledgeNotice = null;
        // Loading snippets can change the lock state, so states are re-notified and the lock is
        // read only after this.
        await _context.KnowledgeBase.EnsureSnippetsAsync();
        NotifyKnowledgeStates();
        if (_context.KnowledgeBase.IsLocked)
        {
            KnowledgeNotice = L.KnowledgeNotInPlan;
            return;
        }
        if (_context.KnowledgeBase.SnippetsIncomplete)
        {
            KnowledgeNotice = L.KnowledgeSnippetsIncomplete;
        }
        var query = KnowledgeSearchText.Trim();
        // Each search takes a new generation. A search still awaiting the API compares against it,
        // so only the latest query fills the list or sets the notice.
        var generation = ++_knowledgeSearchGeneration;
        await SearchKnowledgeAsync(query, generation);
    }

    [RelayCommand]
    private Task ShowKnowledgeHitAsync(KnowledgeHitViewModel hit)
    {
        var type = hit.Type;
        var id = hit.Id;
        var generation = ++_knowledgePreviewGeneration;
        return LoadPreviewAsync(type, id, generation,
            preview => KnowledgePreview = preview,
            () => _knowledgePreviewGeneration,
            notice => KnowledgeNotice = notice);
    }

    [RelayCommand]
    private void KnowledgeBack()
    {
        // Bumping the generation makes a preview still loading drop its result. Otherwise it would
        // reopen after the agent went back.
        _knowledgePreviewGeneration++;
        KnowledgePreview = null;
    }

    [RelayCommand]
    private void InsertKnowledge()
    {
        var preview = KnowledgePreview;
        if (preview is not null)
        {
            // A false result clears any earlier trimmed notice.
            KnowledgeNotice = InsertKnowledgeText(preview) ? L.CopilotTrimmed : null;
        }
    }

    [RelayCommand]
    private Task ShowCopilotSourceAsync(KnowledgeSourceViewModel source)
    {
        var type = source.Type;
        var id = source.Id;
        var generation = ++_sourcePreviewGeneration;
        return LoadPreviewAsync(type, id, generation,
            preview => CopilotSourcePreview = preview,
            () => _sourcePreviewGeneration,
            notice => CopilotNotice = notice);
    }

    [RelayCommand]
    private void CloseCopilotSource()
    {
        // Bumping the generation makes a late source preview drop its result instead of
        // reappearing after close.
        _sourcePreviewGeneration++;
        CopilotSourcePreview = null;
    }

    [RelayCommand]
    private void InsertCopilotSource()
    {
        var preview = CopilotSourcePreview;
        if (preview is not null)
        {
            CopilotNotice = InsertKnowledgeText(preview) ? L.CopilotTrimmed : null;
        }
    }

    private async Task SearchKnowledgeAsync(string query, int generation)
    {
        KnowledgeArticles.Clear();
        KnowledgeSnippets.Clear();
        IsKnowledgeEmpty = false;
        // Queries under two characters, such as "a", leave both lists cleared without searching.
        if (query.Length < 2 || _context.KnowledgeBase.IsLocked)
        {
            NotifyKnowledgeLists();
            return;
        }
        // Snippets are matched locally before the pause check, so they still show while paused and
        // only the article search is skipped.
        foreach (var hit in _context.KnowledgeBase.FindSnippets(query))
        {
            KnowledgeSnippets.Add(KnowledgeHitViewModel.Of(hit));
        }
        if (_context.IsPaused)
        {
            KnowledgeNotice = L.KnowledgePaused;
            NotifyKnowledgeLists();
            return;
        }

        IsKnowledgeBusy = true;
        try
        {
            var hits = await _context.Api.SearchKnowledgeAsync(query, 10, _lifetime.Token);
            // A newer search started during the await, so this result is dropped. The list now
            // belongs to the newer query.
            if (generation != _knowledgeSearchGeneration)
            {
                return;
            }
            foreach (var hit in hits)
            {
                KnowledgeArticles.Add(KnowledgeHitViewModel.Of(hit));
            }
        }
        catch (Exception) when (_lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (ApiException exception) when (exception.Code == "ERR_QUERY_TOO_SHORT")
        {
        }
        catch (Exception exception)
        {
            _context.Observe(exception);
            if (generation == _knowledgeSearchGeneration)
            {
                KnowledgeNotice = exception is ApiException { StatusCode: HttpStatusCode.TooManyRequests }
                    ? L.KnowledgePaused
                    : ApiErrorText.Describe(exception).Message;
            }
        }
        finally
        {
            // Only the latest search clears the busy flag. An older search that finishes late must
            // not hide the spinner of the one still running.
            if (generation == _knowledgeSearchGeneration)
            {
                IsKnowledgeBusy = false;
            }
        }
        // The list counts as empty only when neither local snippets nor articles matched. A
        // too-short query rejected by the server also ends up here.
        IsKnowledgeEmpty = KnowledgeArticles.Count == 0 && KnowledgeSnippets.Count == 0;
        NotifyKnowledgeLists();
    }

    private async Task LoadPreviewAsync(
        string type,
        string id,
        int generation,
        Action<KnowledgePreviewViewModel?> show,
        Func<int> current,
        Action<string?> notify)
    {
        IsKnowledgeBusy = true;
        // A notice left from an earlier load is cleared before loading.
        notify(null);
        try
        {
            KnowledgePreviewViewModel? preview;
            if (type == "snippet")
            {
                var snippet = await _context.KnowledgeBase.GetSnippetAsync(id, _lifetime.Token);
                preview = snippet is null ? null : KnowledgePreviewViewModel.Of(snippet);
            }
            else
            {
                var article = await _context.KnowledgeBase.GetArticleAsync(id, _lifetime.Token);
                preview = article is null ? null : KnowledgePreviewViewModel.Of(article);
            }
            // The agent opened another hit or closed the preview while this one loaded, so the
            // result is discarded.
            if (generation != current())
            {
                return;
            }
            show(preview);
            if (preview is null)
            {
                notify(L.KnowledgeGone);
            }
        }
        catch (Exception) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Failures of a superseded load are neither observed nor shown.
            if (generation != current())
            {
                return;
            }
            _context.Observe(exception);
            notify(exception is ApiException api
                ? api.Code switch
                {
                    "ERR_FEATURE_NOT_AVAILABLE" => L.KnowledgeNotInPlan,
                    "ERR_NOT_FOUND" or "ERR_INVALID_ID" => L.KnowledgeGone,
                    _ => api.StatusCode switch
                    {
                        HttpStatusCode.NotFound => L.KnowledgeGone,
                        HttpStatusCode.TooManyRequests => L.KnowledgePaused,
                        _ => ApiErrorText.Describe(exception).Message,
                    },
                }
                : ApiErrorText.Describe(exception).Message);
        }
        finally
        {
            IsKnowledgeBusy = false;
            NotifyKnowledgeStates();
        }
    }

    /// <summary>Appends to the draft as a normal edit. Limit 10 000.</summary>
    private bool InsertKnowledgeText(KnowledgePreviewViewModel preview)
    {
        if (!CanCompose || !preview.CanInsert)
        {
            return false;
        }
        var draft = DraftText;
        // A blank draft is replaced. Otherwise one space separates the texts unless the draft
        // already ends in whitespace: "Hi" plus "there" gives "Hi there".
        var appended = string.IsNullOrWhiteSpace(draft)
            ? preview.Text
            : draft + (char.IsWhiteSpace(draft[^1]) ? string.Empty : " ") + preview.Text;
        // Cut to the first 10 000 characters. A 9 995-character draft plus a space and 10
        // characters gives 10 006, and the last 6 are lost. True makes the caller show the trimmed
        // notice.
        var trimmed = appended.Length > 10_000;
        DraftText = trimmed ? appended[..10_000] : appended;
        ComposerFocusRequested?.Invoke(this, EventArgs.Empty);
        return trimmed;
    }

    private void NotifyKnowledgeLists()
    {
        OnPropertyChanged(nameof(HasKnowledgeArticles));
        OnPropertyChanged(nameof(HasKnowledgeSnippets));
        OnPropertyChanged(nameof(IsKnowledgeEmpty));
    }

    private void NotifyKnowledgeStates()
    {
        OnPropertyChanged(nameof(OffersKnowledge));
        OnPropertyChanged(nameof(CanOpenKnowledge));
        OnPropertyChanged(nameof(KnowledgeToolTip));
        OnPropertyChanged(nameof(ShowKnowledgeList));
        OnPropertyChanged(nameof(CanInsertKnowledge));
        OnPropertyChanged(nameof(CanInsertCopilotSource));
        OpenKnowledgeCommand.NotifyCanExecuteChanged();
    }

    public bool CanReactInConversation => Conversation is not null && !_context.IsTenantReadOnly && !_context.IsLocked("reactions");

    public void OnReaction(ReactionEvent reaction)
    {
        // An event without an action cannot be applied incrementally, so the conversation is
        // reloaded unless paused.
        if (reaction.Action is null)
        {
            if (!_context.IsPaused)
            {
                _ = ReloadAsync();
            }
            return;
        }
        var added = reaction.Action == "add";
        // Only this agent's own reactions flip ReactedByMe. Everyone else only changes the count.
        if (reaction.ReactorType == "agent" && _context.Me.Is(reaction.ReactorId))
        {
            ApplyOwn(reaction.MessageId, reaction.Emoji, added, reaction.EmojiChar);
        }
        else
        {
            ApplyOther(reaction.MessageId, reaction.Emoji, added, reaction.EmojiChar);
        }
    }

    public void OnVisitorRead(ReadEvent read)
    {
        // Read ids are kept so messages added later also get their read state from
        // ApplyMessageState.
        _readByVisitor.UnionWith(read.MessageIds);
        foreach (var item in Messages)
        {
            if (read.MessageIds.Contains(item.Id))
            {
                item.ApplyRead(visitorHasRead: true);
            }
        }
    }

    private void ToggleReaction(MessageItemViewModel item, string emoji) => _ = ToggleReactionAsync(item, emoji);

    private async Task ToggleReactionAsync(MessageItemViewModel item, string emoji)
    {
        var messageId = item.Id;
        // Adding fails while the same message and emoji are pending, which ignores repeated clicks
        // until the server answers.
        if (!CanReactInConversation || !item.AcceptsReactions || !ReactionKeys.IsKnown(emoji) || !_reactionsInFlight.Add((messageId, emoji)))
        {
            return;
        }
        ApplyReactionsTo(messageId);
        try
        {
            ReactionToggle toggle;
            try
            {
                toggle = await _context.Api.ToggleReactionAsync(messageId, emoji);
                // A response without an action gives no outcome to apply, so state is resynced by
                // reloading.
                if (toggle.Action is null)
                {
                    _ = ReloadAsync();
                    return;
                }
                ApplyOwn(messageId, emoji, toggle.Action == "add", null);
            }
            catch (ApiException exception) when (exception.Code is "ERR_PLAN_LIMIT_REACHED" or "ERR_FEATURE_NOT_AVAILABLE")
            {
                _context.Lock("reactions");
                _context.Observe(exception);
                _context.Report(new PlanRestrictionException(L.ReactionsNotInPlan));
            }
            catch (ApiException exception) when (exception.Code == "ERR_NOT_FOUND")
            {
                _context.Report(exception);
                _ = ReloadAsync();
            }
            catch (Exception exception)
            {
                _context.Report(exception);
            }
        }
        finally
        {
            // This also runs after the early return, so the pending mark is always cleared and the
            // message redrawn.
            _reactionsInFlight.Remove((messageId, emoji));
            ApplyReactionsTo(messageId);
        }
    }

    private void ApplyOwn(string messageId, string emoji, bool reacted, string? character)
    {
        var list = ReactionsOf(messageId);
        var index = list.FindIndex(r => r.Emoji == emoji);
        var current = index >= 0 ? list[index] : null;
        // A replayed event is not a change.
        if ((current?.ReactedByMe ?? false) == reacted)
        {
            return;
        }
        // The count never drops below zero. For example, a count of 1 removed gives 0, and Replace
        // then drops the entry.
        var count = Math.Max(0, (current?.Count ?? 0) + (reacted ? 1 : -1));
        Replace(list, index, new MessageReaction(emoji, current?.EmojiChar ?? character, count, reacted));
        ApplyReactionsTo(messageId);
    }

    private void ApplyOther(string messageId, string emoji, bool added, string? character)
    {
        var list = ReactionsOf(messageId);
        var index = list.FindIndex(r => r.Emoji == emoji);
        var current = index >= 0 ? list[index] : null;
        // Nothing to reduce.
        if (current is null && !added)
        {
            return;
        }
        var count = Math.Max(0, (current?.Count ?? 0) + (added ? 1 : -1));
        Replace(list, index, new MessageReaction(emoji, current?.EmojiChar ?? character, count, current?.ReactedByMe ?? false));
        ApplyReactionsTo(messageId);
    }

    private void Replace(List<MessageReaction> list, int index, MessageReaction reaction)
    {
        // A change made while history loads may be missing from that history, so it is flagged for
        // ReloadIfReactionsRaced.
        if (_loadingHistory)
        {
            _reactionsChangedDuringLoad = true;
        }
        if (index >= 0)
        {
            list.RemoveAt(index);
        }
        if (reaction.Count > 0)
        {
            list.Add(reaction);
        }
    }

    private void AcceptHistory(MessageHistory history)
    {
        // History replaces every reaction list, unlike read state.
        _reactions.Clear();
        foreach (var (messageId, reactions) in history.Reactions)
        {
            _reactions[messageId] = [.. reactions];
        }
        // Read ids are only added, never removed, so a history without a seen flag does not unmark
        // a message.
        _readByVisitor.UnionWith(history.Items.Where(m => m.Seen).Select(m => m.Id));
    }

    /// <summary>A reaction that raced this history's own read is missing from it. Reload once more.</summary>
    private void ReloadIfReactionsRaced()
    {
        var raced = _reactionsChangedDuringLoad;
        _reactionsChangedDuringLoad = false;
        // Reload at most once per race. If the extra load races again, the flag resets and no
        // further reload follows, so reloads cannot loop.
        if (raced && !_reloadedForReactions && !_context.IsPaused)
        {
            _reloadedForReactions = true;
            _ = ReloadAsync();
        }
        else
        {
            _reloadedForReactions = false;
        }
    }

    private void ApplyReactionsTo(string messageId)
    {
        foreach (var item in Messages)
        {
            if (item.Id == messageId)
            {
                ApplyMessageState(item);
            }
        }
    }

    private void ApplyMessageState(MessageItemViewModel item)
    {
        // The toggle handler is attached once per item.
        item.ReactionToggle ??= ToggleReaction;
        _reactions.TryGetValue(item.Id, out var reactions);
        var pending = _reactionsInFlight.Where(r => r.Item1 == item.Id).Select(r => r.Item2).ToList();
        item.ApplyReactions(reactions ?? [], CanReactInConversation, pending);
        item.ApplyRead(_readByVisitor.Contains(item.Id));
    }

    private void NotifyReactionStates()
    {
        OnPropertyChanged(nameof(CanReactInConversation));
        foreach (var item in Messages)
        {
            ApplyMessageState(item);
        }
    }

    private List<MessageReaction> ReactionsOf(string messageId)
    {
        if (!_reactions.TryGetValue(messageId, out var list))
        {
            _reactions[messageId] = list = [];
        }
        return list;
    }

    public void StartReply()
    {
        if (SetReplyModeCommand.CanExecute(null))
        {
            SetReplyModeCommand.Execute(null);
        }
        ComposerFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    public void StartNote()
    {
        if (SetNoteModeCommand.CanExecute(null))
        {
            SetNoteModeCommand.Execute(null);
        }
        ComposerFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    public Task AssignToMeByShortcutAsync() => AssignToMeCommand.CanExecute(null)
        ? AssignToMeCommand.ExecuteAsync(null)
        : Task.CompletedTask;

    public async Task CloseByShortcutAsync()
    {
        if (!CloseCommand.CanExecute(null))
        {
            return;
        }
        await CloseCommand.ExecuteAsync(null);
        // The close may have failed or been refused. The undo banner only appears once the
        // conversation is actually closed.
        if (!IsClosed)
        {
            return;
        }
        // Cancelling the earlier timer stops it from hiding a banner shown by a newer close.
        _closedUndo?.Cancel();
        _closedUndo = new CancellationTokenSource();
        var token = _closedUndo.Token;
        ShowClosedUndo = true;
        try
        {
            await Task.Delay(ClosedUndoDuration, _context.Time, token);
            ShowClosedUndo = false;
        }
        catch (OperationCanceledException)
        {
        }
    }

    [RelayCommand]
    private async Task UndoCloseAsync()
    {
        HideClosedUndo();
        if (ReopenCommand.CanExecute(null))
        {
            await ReopenCommand.ExecuteAsync(null);
        }
    }

    [RelayCommand]
    private void HideClosedUndo()
    {
        // Cancelling the pending delay keeps it from touching the banner later.
        _closedUndo?.Cancel();
        ShowClosedUndo = false;
    }

    public event EventHandler<SidePanelState>? SidePanelChanged;
}
