using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Contacts;
using BelvoLor.Desktop.ViewModels.Visitors;
using Avalonia.Threading;
using BelvoLor.Desktop;

namespace BelvoLor.Desktop.ViewModels.Inbox;

public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{


    /// <summary>
    /// True only after a load has finished, so an unloaded card never claims the visitor has no
    /// session.
    /// </summary>
    public bool HasNoVisitorSession => _sessionLoadedAt is not null
        && VisitorSession is null
        && SessionError is null
        && !IsSessionLoading;


    partial void OnCannedSearchTextChanged(string value) => FillCanned();

    partial void OnVisitorContactChanged(ContactDetails? value) => OnPropertyChanged(nameof(OffersCreateContact));

    partial void OnIsContactLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(OffersCreateContact));
        // Prefill only after loading ends with no contact found, and never over an email already
        // entered.
        if (value || !HasNoContact || NewContactEmail is { Length: > 0 }) return;

        var conversation = Conversation;
        if (conversation is null) return;

        NewContactEmail = conversation.VisitorEmail ?? string.Empty;
        var display = ConversationText.VisitorName(conversation);
        // The generic visitor label is not a real name, so the name is left blank.
        NewContactName = display == L.Visitor ? string.Empty : display;
    }





    partial void OnTransferSearchTextChanged(string value) => FillTeam();

    partial void OnTransferTargetNameChanged(string value)
        => OnPropertyChanged(nameof(TransferTargetInitials));

    partial void OnShowTransferConfirmationChanged(bool value)
        => NotifyAssignOther();

    partial void OnTransferNoteChanged(string value)
        => NotifyAssignOther();

    /// <summary>
    /// This conversation's own error text for the visitor record, <c>null</c> when it loaded.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSessionError), nameof(HasNoVisitorSession))]
    public partial string? SessionError { get; private set; }

    /// <summary>Whether the last attempt to load the visitor record failed.</summary>
    public bool HasSessionError => SessionError != null;

    /// <summary>
    /// Fetches the visitor's current session record, reusing a result that is still fresh.
    /// </summary>
    [RelayCommand]
    private async Task ShowSessionAsync()
    {
        // The id is read once, so the whole attempt works on a single visitor even if the card
        // changes meanwhile.
        var visitorId = CardVisitorId;
        if (visitorId is null || IsSessionLoading)
        {
            return;
        }

        // A kept result stays fresh until its age passes, so opening a conversation again
        // reuses it; a failure never does, so the next attempt starts at once.
        if (_sessionLoadedAt is { } loadedAt && _context.Time.GetUtcNow() - loadedAt < SessionMaxAge
            && SessionError == null)
        {
            return;
        }

        // While paused, a loaded result is kept rather than asked for again; a failed one
        // still retries.
        if (_sessionLoadedAt is not null && SessionError == null && _context.IsPaused)
        {
            return;
        }

        // Each attempt gets its own generation, so an older answer landing late cannot
        // overwrite a newer one.
        var generation = ++_sessionGeneration;

        IsSessionLoading = true;
        // Clearing the old error first keeps the panel from showing a failure while the retry is
        // loading.
        SessionError = null;
        try
        {
            // One visitor can hold several sessions; the panel shows the current one.
            var sessions = await _context.Api.GetVisitorActivityAsync(visitorId);
            if (generation != _sessionGeneration)
            {
                // A newer attempt has started, so this answer is stale.
                return;
            }
            // A null list and a list with no current session both end as a loaded, empty record.
            var session = sessions is null ? null : VisitorSessions.Current(sessions, null);
            VisitorSession = session is null ? null : new VisitorSessionDetails(session);
            // The time is stamped only on success. A failure leaves any earlier stamp, but the
            // error text alone forces a retry.
            _sessionLoadedAt = _context.Time.GetUtcNow();
        }
        catch (Exception exception)
        {
            if (generation != _sessionGeneration)
            {
                // A stale failure is not this attempt's error either.
                return;
            }
            _context.Observe(exception);
            SessionError = ApiErrorText.Describe(exception).Message;
        }
        finally
        {
            // Only the latest attempt clears the flag, so an older one finishing first cannot end
            // the loading state while a newer request is still out.
            if (generation == _sessionGeneration)
            {
                IsSessionLoading = false;
                // _sessionLoadedAt is a plain field that raises no change, so the empty-record
                // flag is raised here once the attempt has settled.
                OnPropertyChanged(nameof(HasNoVisitorSession));
            }
        }
    }

    partial void OnSelectedPriorityChanged(PriorityOption? value)
    {
        // Radio buttons of a single choice: only one of them shows as filled at any time.
        foreach (var option in PriorityOptions)
        {
            option.IsSelected = option == value;
        }

        // A change while the header is being applied, to the current priority, or without
        // the right to change it is not sent.
        if (_applyingHeader || value is null || value.Value == Conversation?.Priority || !CanChangePriority)
        {
            return;
        }

        // Only the priority slot of the update is filled.
        RunActionAsync(() => _context.Api.UpdateConversationAsync(Id, new ConversationUpdate(null, value.Value, null)));
    }

    partial void OnDraftTextChanged(string value)
    {
        // A cleared draft drops the pending copilot feedback, unless the clear comes from sending.
        if (!_sendingDraft && string.IsNullOrWhiteSpace(value))
        {
            _copilotFeedback.Discard();
        }

        UpdateSuggestions(value);
        OnDraftChangedForDictation(value);

        // Typing a reply is reported as the agent typing.
        if (Mode == ComposerMode.Reply && CanCompose && !string.IsNullOrWhiteSpace(value))
        {
            _notifyTyping(Id);
        }
    }

    partial void OnSelectedDictationLanguageChanged(DictationLanguageOption? value)
    {
        // Clearing the selection keeps the last code, so dictation goes on in the previous
        // language.
        if (value is not null)
        {
            _dictationLanguageCode = value.Code;
        }

        OnPropertyChanged(nameof(DictationToolTip));
    }

    partial void OnKnowledgeSearchTextChanged(string value)
    {
        // Each keystroke takes a new generation, so any search still waiting out KnowledgeDebounce
        // is dropped when its delay ends.
        var generation = ++_knowledgeSearchGeneration;
        var query = value.Trim();
        AfterAsync(KnowledgeDebounce, () =>
        {
            if (generation == _knowledgeSearchGeneration)
            {
                // Only the latest query gets an answer.
                _ = SearchKnowledgeAsync(query, generation);
            }
        });
    }
}
