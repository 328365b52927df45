using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Contacts;
using BelvoLor.Desktop.ViewModels.Visitors;

namespace BelvoLor.Desktop.ViewModels.Inbox;

public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSessionError), nameof(HasNoVisitorSession))]
    public partial string? SessionError { get; private set; }

    public bool HasSessionError => SessionError is not null;

    /// <summary>
    /// True only after a load has finished, so an unloaded card never claims the visitor has no
    /// session.
    /// </summary>
    public bool HasNoVisitorSession => _sessionLoadedAt is not null
        && VisitorSession is null
        && SessionError is null
        && !IsSessionLoading;

    [RelayCommand]
    private async Task ShowSessionAsync()
    {
        var visitorId = CardVisitorId;
        if (visitorId is null || IsSessionLoading) return;

        // Fresh enough to show as is: opening the Session tab stays a read of what's already here.
        if (_sessionLoadedAt is { } loadedAt && _context.Time.GetUtcNow() - loadedAt < SessionMaxAge
            && SessionError is null) return;

        // Paused and still on screen: nobody is opening the tab, so there is no reason to halt the
        // process just to refresh a card. The next Show call fetches as usual.
        if (_sessionLoadedAt is not null && SessionError is null && _context.IsPaused) return;

        // Refresh recolors the tab headers by this card's state, so it must always reach its
        // answer, on any tab. A card that only fetches when its own tab is open leaves the
        // other conversations green until something refreshes them one at a time.
        var generation = ++_sessionGeneration;
        IsSessionLoading = true;
        // A non-null error skips the freshness check above, so a failed card always refetches.
        SessionError = null;
        try
        {
            var sessions = await _context.Api.GetVisitorActivityAsync(visitorId);
            // A newer call began while this one awaited, so its result wins and this reply is
            // dropped.
            if (generation != _sessionGeneration) return;

            // A null list still stamps the load time, which makes HasNoVisitorSession true.
            var session = sessions is null ? null : VisitorSessions.Current(sessions);
            VisitorSession = session is null ? null : new VisitorSessionDetails(session);
            _sessionLoadedAt = _context.Time.GetUtcNow();
        }
        catch (Exception ex)
        {
            // A stale failure must not put an error over a newer request's result.
            if (generation != _sessionGeneration) return;
            _context.Observe(ex);
            SessionError = ApiErrorText.Describe(ex).Message;
        }
        finally
        {
            // Only the request that is still live clears the flag; an older one finishing
            // late must not switch off a spinner a newer request turned on.
            if (generation == _sessionGeneration)
            {
                IsSessionLoading = false;
                // _sessionLoadedAt is a plain field, so this property is raised here once the
                // loaded state settles.
                OnPropertyChanged(nameof(HasNoVisitorSession));
            }
        }
    }

    partial void OnCannedSearchTextChanged(string value) => FillCanned();

    partial void OnVisitorContactChanged(ContactDetails? value) => OnPropertyChanged(nameof(OffersCreateContact));

    partial void OnIsContactLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(OffersCreateContact));
        // Prefill only after loading ends with no contact found, and never over an email already
        // entered.
        if (value || !HasNoContact || NewContactEmail.Length != 0) return;

        var conversation = Conversation;
        if (conversation is null) return;

        NewContactEmail = conversation.VisitorEmail ?? string.Empty;
        var display = ConversationText.VisitorName(conversation);
        // The generic visitor label is not a real name, so the name is left blank.
        NewContactName = display == L.Visitor ? string.Empty : display;
    }

    partial void OnSelectedPriorityChanged(PriorityOption? value)
    {
        // Selection marks follow the choice even when no update is sent.
        foreach (var priority in PriorityOptions)
            priority.IsSelected = ReferenceEquals(priority, value);

        // Changes from applying the header, or to the current priority, send no update.
        if (_applyingHeader || value is null || value.Value == Conversation?.Priority || !CanChangePriority)
            return;
        _ = RunActionAsync(() => _context.Api.UpdateConversationAsync(Id, new ConversationUpdate(null, value.Value, null)));
    }

    partial void OnDraftTextChanged(string value)
    {
        // Only emptying the draft walks back the last improve. Everything else (adopting a
        // suggestion, restoring a draft after it failed to send) is content that was not typed.
        if (!_sendingDraft && string.IsNullOrWhiteSpace(value)) _copilotFeedback.Discard();
        UpdateSuggestions(value);
        OnDraftChangedForDictation(value);
        // The "customer should see you're working" hint, sent once there's something typed.
        if (Mode == ConversationMode.Reply && CanCompose && !string.IsNullOrWhiteSpace(value))
            _notifyTyping(Id);
    }

    partial void OnSelectedDictationLanguageChanged(DictationLanguageOption? value)
    {
        // A new per-read recogniser session carries the new language on the next dictation.
        if (value is not null) _dictationLanguageCode = value.Code;
        OnPropertyChanged(nameof(DictationToolTip));
    }

    partial void OnKnowledgeSearchTextChanged(string value)
    {
        // Each keystroke bumps the generation, so only the last edit within the debounce window
        // searches.
        var generation = ++_knowledgeSearchGeneration;
        var query = value.Trim();
        // A reply to a superseded search is dropped rather than rendered.
        AfterAsync(KnowledgeDebounce, () =>
        {
            if (generation == _knowledgeSearchGeneration) SearchKnowledgeAsync(query, generation);
        });
    }

    partial void OnTransferSearchTextChanged(string value) => FillTeam();

    partial void OnTransferTargetNameChanged(string value)
        => OnPropertyChanged(nameof(TransferTargetInitials));

    partial void OnShowTransferConfirmationChanged(bool value)
        => NotifyAssignOther();

    partial void OnTransferNoteChanged(string value)
        => NotifyAssignOther();
}
