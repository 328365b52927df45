using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Visitors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace BelvoLor.Desktop.ViewModels.Inbox;

public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{
    [ObservableProperty]
    public partial string? TransferConfirmationText { get; private set; }

    [ObservableProperty]
    public partial bool ShowTransferNote { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransferNoteCounter), nameof(IsTransferNoteTooLong), nameof(AssignOtherHint), nameof(HasAssignOtherHint))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmTransferCommand), nameof(ConfirmAssignOtherCommand))]
    public partial string TransferNote { get; set; }

    public string TransferNoteCounter => L.TransferNoteCounter(TransferNote.Length);

    public bool IsTransferNoteTooLong => TransferNote.Length > 2000;

    public bool OffersTransfer => CanWrite && !OffersTakeOver && !IsClosed;

    public bool CanTransfer => OffersTransfer && !IsBusy;

    /// <summary>
    /// A person target needs the note within 2000 characters; a department target takes no note, so
    /// its length is ignored.
    /// </summary>
    public bool CanConfirmTransfer => ShowTransferConfirmation && CanTransfer &&
        (_pendingDepartment != null || (_pendingPerson != null && !IsTransferNoteTooLong));

    public bool OffersAssignOther => ShowTransferConfirmation && _pendingPerson != null;

    /// <summary>
    /// Plain assignment carries no note, so any non-blank note blocks it; assigning to the person
    /// already responsible is also blocked.
    /// </summary>
    public bool CanConfirmAssignOther => OffersAssignOther && CanTransfer &&
        string.IsNullOrWhiteSpace(TransferNote) && !IsPendingPersonResponsible;

    public string? AssignOtherHint
    {
        get
        {
            if (!OffersAssignOther)
                return null;
            if (IsPendingPersonResponsible)
                return L.AssignOtherAlreadyResponsible(_pendingPerson!.DisplayName);
            // A whitespace-only note counts as empty here, matching the check in
            // CanConfirmAssignOther and the null note sent on transfer.
            return string.IsNullOrWhiteSpace(TransferNote) ? null : L.AssignOtherNeedsNoNote;
        }
    }

    public bool HasAssignOtherHint => AssignOtherHint != null;

    public string AssignOtherExplanation =>
        _pendingPerson is { } person ? L.AssignOtherExplanation(person.DisplayName) : string.Empty;

    /// <summary>
    /// False when the conversation has no assignee, so the hint and the block apply only when the
    /// chosen person already holds it.
    /// </summary>
    private bool IsPendingPersonResponsible =>
        _pendingPerson is { } person && Conversation?.AssignedUserId is { } assignedUserId && assignedUserId == person.UserId;

    [RelayCommand(CanExecute = nameof(CanTransfer))]
    private Task OpenTransferAsync() => OpenTransferDialogAsync(false);

    [RelayCommand(CanExecute = nameof(CanTransfer))]
    private Task OpenAssignOtherAsync() => OpenTransferDialogAsync(true);

    private async Task OpenTransferDialogAsync(bool assignOnly)
    {
        // Clears any target and note left from an earlier opening before the dialog shows again.
        CancelTransfer();
        ShowAssignConfirmation = false;
        IsAssignOnly = assignOnly;
        IsTransferDialogOpen = true;
        TransferSearchText = string.Empty;
        IsTeamLoading = true;
        // Fills the lists from cached items first so the dialog shows something while the fresh
        // load runs, then fills again once it ends.
        FillTeam();
        // Both loads catch their own errors, so WhenAll does not throw and IsTeamLoading is always
        // reset.
        await Task.WhenAll(LoadTeamAsync(), LoadDepartmentsAsync());
        IsTeamLoading = false;
        FillTeam();
    }

    [RelayCommand]
    private void SelectTransfer(TeamMemberItemViewModel member)
    {
        if (!CanTransfer)
            return;
        // The note is kept only when the same person is picked again; switching to someone else
        // drops a note meant for the first.
        if (_pendingPerson?.UserId != member.UserId)
            TransferNote = string.Empty;
        _pendingPerson = member;
        _pendingDepartment = null;
        TransferTargetName = member.DisplayName;
        TransferTargetText = member.AutomationName;
        // Plain assignment hides the note field, since assignment cannot carry a note.
        AskTransfer(L.TransferPersonQuestion(member.DisplayName), !IsAssignOnly);
    }

    [RelayCommand]
    private void SelectDepartment(DepartmentItemViewModel department)
    {
        if (!CanTransfer)
            return;
        // Only one target is pending at a time; CanConfirmTransfer and ConfirmTransferAsync rely
        // on this.
        _pendingPerson = null;
        _pendingDepartment = department;
        TransferTargetName = department.Name;
        TransferTargetText = department.AutomationName;
        AskTransfer(L.TransferDepartmentQuestion(department.Name), false);
    }

    [RelayCommand(CanExecute = nameof(CanConfirmTransfer))]
    private async Task ConfirmTransferAsync()
    {
        bool done;
        if (_pendingPerson is { } person)
        {
            // A blank note is sent as null, and only a real note triggers a reload afterwards so
            // the note shows in the conversation.
            string? note = string.IsNullOrWhiteSpace(TransferNote) ? null : TransferNote;
            done = await RunActionAsync(
                () => _context.Api.TransferConversationAsync(Id, person.UserId, note),
                null,
                note == null ? null : new Func<Task>(ReloadAsync),
                error =>
                {
                    // These codes mean the cached team list no longer matches the server, so it is
                    // dropped and refetched next time.
                    if (error.Code is "ERR_USER_NOT_IN_TENANT" or "ERR_ASSIGNEE_LITE_SEAT")
                        _context.TeamMembers.Invalidate();
                });
        }
        else if (_pendingDepartment is { } department)
        {
            done = await RunActionAsync(
                () => _context.Api.TransferToDepartmentAsync(Id, department.Id),
                null,
                null,
                error =>
                {
                    if (error.Code is "ERR_INVALID_DEPARTMENT" or "ERR_DEPARTMENT_NO_AGENTS")
                        _context.Departments.Invalidate();
                    // The feature lock hides departments for the rest of the session, as FillTeam
                    // and LoadDepartmentsAsync check it.
                    if (error.Code == "ERR_FEATURE_NOT_AVAILABLE")
                        _context.Lock("departments");
                });
        }
        else
        {
            return;
        }

        // On failure the dialog stays open with the choice intact so the agent can retry or pick
        // another target.
        if (done)
            CancelTransfer();
    }

    [RelayCommand(CanExecute = nameof(CanConfirmAssignOther))]
    private async Task ConfirmAssignOtherAsync()
    {
        TeamMemberItemViewModel? person = _pendingPerson;
        // Checked again because the state may change between the button being enabled and the
        // command running.
        if (person == null || !CanConfirmAssignOther)
            return;

        bool done = await RunActionAsync(
            () => _context.Api.AssignConversationAsync(Id, person.UserId),
            null,
            null,
            error =>
            {
                if (error.Code is "ERR_USER_NOT_IN_TENANT" or "ERR_ASSIGNEE_LITE_SEAT")
                    _context.TeamMembers.Invalidate();
            });
        if (done)
            CancelTransfer();
    }

    [RelayCommand]
    private void ChangeTransferTarget()
    {
        _pendingPerson = null;
        _pendingDepartment = null;
        ShowTransferConfirmation = false;
        ShowTransferNote = false;
        NotifyAssignOther();
    }

    [RelayCommand]
    private void CancelTransfer()
    {
        IsTransferDialogOpen = false;
        _pendingPerson = null;
        _pendingDepartment = null;
        TransferNote = string.Empty;
        ShowTransferConfirmation = false;
        ShowTransferNote = false;
        NotifyAssignOther();
    }

    /// <summary>
    /// Called when conversation state changes, such as closing or a take-over, so an open question
    /// cannot be confirmed after it no longer applies.
    /// </summary>
    private void CloseTransferQuestionIfUnavailable()
    {
        if (ShowTransferConfirmation && !OffersTransfer)
        {
            IsTransferDialogOpen = false;
            ShowTransferConfirmation = false;
            ShowTransferNote = false;
        }
        NotifyAssignOther();
    }

    /// <summary>
    /// These properties read the pending fields, which are plain fields and raise no change notice
    /// of their own, so every change to them must end here.
    /// </summary>
    private void NotifyAssignOther()
    {
        OnPropertyChanged(nameof(CanConfirmTransfer));
        OnPropertyChanged(nameof(OffersAssignOther));
        OnPropertyChanged(nameof(CanConfirmAssignOther));
        OnPropertyChanged(nameof(AssignOtherHint));
        OnPropertyChanged(nameof(HasAssignOtherHint));
        OnPropertyChanged(nameof(AssignOtherExplanation));
        ConfirmTransferCommand.NotifyCanExecuteChanged();
        ConfirmAssignOtherCommand.NotifyCanExecuteChanged();
    }

    private void AskTransfer(string question, bool withNote)
    {
        // The transfer and assign confirmations are exclusive; showing one hides the other.
        ShowAssignConfirmation = false;
        TransferConfirmationText = question;
        ShowTransferNote = withNote;
        ShowTransferConfirmation = true;
        NotifyAssignOther();
        TransferPicked?.Invoke(this, EventArgs.Empty);
    }

    private async Task LoadTeamAsync()
    {
        try
        {
            await _context.TeamMembers.GetAsync();
        }
        catch (Exception error)
        {
            _context.Report(error);
        }
    }

    private async Task LoadDepartmentsAsync()
    {
        // Reset on every load so an earlier failure does not hide departments once they can be
        // loaded again.
        _departmentsFailed = false;
        // Once locked, no request is made; FillTeam also leaves the list empty.
        if (_context.IsLocked("departments"))
            return;
        try
        {
            await _context.Departments.GetAsync();
        }
        catch (ApiException error)
        {
            _context.Observe(error);
            // Only this code locks the feature; other failures hide departments just until the
            // next load.
            if (error.Code == "ERR_FEATURE_NOT_AVAILABLE")
                _context.Lock("departments");
            _departmentsFailed = true;
        }
        catch (Exception)
        {
            _departmentsFailed = true;
        }
    }

    private void FillTeam()
    {
        string query = TransferSearchText.Trim();
        // Names are ordered case-insensitively by the UI culture's rules, while search matching
        // stays ordinal and ignores case.
        StringComparer comparer = StringComparer.Create(L.Culture, true);

        TeamMembers.Clear();
        IEnumerable<TeamMember> members = _context.TeamMembers.Items;
        foreach (TeamMember member in members
                     .Where(m => m.IsAssignable && !_context.Me.Is(m.UserId) && Matches(m, query))
                     .OrderBy(m => m.DisplayName, comparer))
        {
            TeamMembers.Add(new TeamMemberItemViewModel(member));
        }

        Departments.Clear();
        if (!_departmentsFailed && !_context.IsLocked("departments"))
        {
            IEnumerable<Department> departments = _context.Departments.Items;
            foreach (Department department in departments
                         .Where(d => query.Length == 0 || d.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(d => d.Name, comparer))
            {
                Departments.Add(new DepartmentItemViewModel(department));
            }
        }

        HasDepartments = Departments.Count > 0;
        // An empty list counts as empty only after loading finishes, so no empty message shows
        // while the fetch runs.
        IsTeamEmpty = TeamMembers.Count == 0 && !IsTeamLoading;
    }

    private static bool Matches(TeamMember member, string query) =>
        query.Length == 0 ||
        member.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
        (member.Email?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);

    [ObservableProperty]
    public partial bool IsTranslationBusy { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTranslationResult))]
    public partial string? TranslationResult { get; private set; }

    public bool HasTranslationResult => TranslationResult != null;

    public bool TranslationEnabled => Conversation?.TranslationEnabled ?? false;

    public bool CanSwitchTranslation =>
        Conversation is not null && !_context.IsReadOnly && !_translationSwitchOff && !IsTranslationBusy;

    public bool OffersTranslationSwitch =>
        Conversation is not null && !_context.IsReadOnly && !_translationSwitchOff;

    public string TranslationToolTip =>
        L.TranslationToolTip(TranslationEnabled, DetectedLanguage is { } language ? L.LanguageName(language) : null);

    public string DetectedLanguageText =>
        DetectedLanguage is { } language ? L.DetectedLanguage(L.LanguageName(language)) : L.LanguageNotDetected;

    public string PreferredLanguageText =>
        Conversation?.VisitorPreferredLanguage is { Length: > 0 } preferred
            ? L.PreferredLanguage(PreferredLanguageName(preferred))
            : string.Empty;

    public bool HasPreferredLanguage => PreferredLanguageText.Length > 0;

    /// <summary>
    /// Re-detection needs an existing detected language to replace.
    /// </summary>
    public bool CanRedetectLanguage => CanSwitchTranslation && DetectedLanguage != null;

    public bool CanTranslateNow =>
        CanSwitchTranslation && TranslationEnabled && !_translateNowOff && !_context.IsLocked("translate_now") &&
        _context.Time.GetUtcNow() >= _translateNowBlockedUntil;

    public bool OffersTranslateNow =>
        OffersTranslationSwitch && !_translateNowOff && !_context.IsLocked("translate_now");

    public bool ShowTranslateNowHint => OffersTranslateNow && !TranslationEnabled;

    private string? DetectedLanguage =>
        Conversation?.TranslationDetectedSource is { Length: > 0 } source ? source : null;

    [RelayCommand(CanExecute = nameof(CanSwitchTranslation))]
    private Task ToggleTranslationAsync() => SetTranslationAsync(!TranslationEnabled, null);

    /// <summary>
    /// An empty detected source asks the server to detect again; null in ToggleTranslationAsync
    /// keeps the current one.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRedetectLanguage))]
    private Task RedetectLanguageAsync() => SetTranslationAsync(TranslationEnabled, string.Empty);

    [RelayCommand(CanExecute = nameof(CanTranslateNow))]
    private async Task TranslateNowAsync()
    {
        IsTranslationBusy = true;
        TranslationResult = null;
        try
        {
            int? translated = await _context.Api.TranslateConversationNowAsync(Id, _context.Me.Language);
            TranslationResult = L.TranslatedMessages(translated);
            await ReloadAsync();
        }
        catch (TaskCanceledException)
        {
            TranslationResult = L.TranslateNowStillRunning;
            _translateNowBlockedUntil = _context.Time.GetUtcNow() + TranslateNowBlock;
            AfterAsync(TranslateNowReload, () => _ = ReloadAsync());
        }
        catch (ApiException error) when (error.Code == "ERR_FEATURE_NOT_AVAILABLE")
        {
            _context.Lock("translate_now");
            _context.Observe(error);
            _context.Report(new PlanRestrictionException(L.TranslateNowNotInPlan));
        }
        catch (ApiException error)
        {
            // Unavailable or refused turns Translate now off for this view; other errors leave it
            // available to retry.
            if (error.Code == "ERR_TRANSLATION_UNAVAILABLE" || IsRefused(error))
                _translateNowOff = true;
            _context.Report(error);
        }
        catch (Exception error)
        {
            _context.Report(error);
        }
        finally
        {
            IsTranslationBusy = false;
            NotifyTranslationStates();
        }
    }

    [RelayCommand]
    private void ToggleMessageTranslation(MessageItemViewModel item)
    {
        TranslationState state = StateOf(item.Id);
        state.ShowOriginal = !state.ShowOriginal;
        ApplyTranslation(item);
    }

    public void OnTranslation(TranslationEvent translation)
    {
        TranslationState state = StateOf(translation.MessageId);
        // A translation into a language other than the agent's is for the visitor; only its
        // failure is recorded and its text is not shown.
        bool forMe = translation.Target == _context.Me.Language;
        if (translation.Failed)
        {
            if (forMe)
                state.FailedForMe = true;
            else
                state.FailedForVisitor = true;
        }
        else if (forMe)
        {
            state.Text = translation.Content;
            state.FailedForMe = false;
        }

        // Can match several items with the same id, and all of them are updated.
        foreach (MessageItemViewModel item in Messages)
        {
            if (item.Id == translation.MessageId)
                ApplyTranslation(item);
        }
    }

    private async Task SetTranslationAsync(bool enabled, string? detectedSource)
    {
        IsTranslationBusy = true;
        try
        {
            Conversation? conversation = await _context.Api.SetConversationTranslationAsync(Id, enabled, detectedSource);
            // A null reply means the server returned no conversation, so only the header is
            // reloaded to get the new state.
            if (conversation is not null)
            {
                ApplyConversation(conversation);
                return;
            }
            await ReloadHeaderAsync();
        }
        catch (Exception error)
        {
            // A refusal turns the switch off for this view so the agent does not keep retrying
            // something they may not do.
            if (error is ApiException apiError && IsRefused(apiError))
                _translationSwitchOff = true;
            _context.Report(error);
            // Fire-and-forget reload so the header shows the server's real state even after a
            // failed switch.
            _ = ReloadHeaderAsync();
        }
        finally
        {
            IsTranslationBusy = false;
            NotifyTranslationStates();
        }
    }

    private static bool IsRefused(ApiException error) =>
        ApiErrorCodes.IsPermissionError(error.Code) ||
        error.Code == "ERR_LITE_SEAT_RESTRICTED" ||
        (error.StatusCode == HttpStatusCode.Forbidden && error.Code == null);

    private void ApplyTranslation(MessageItemViewModel item)
    {
        // Messages with no recorded state get defaults: no text, no failures, translation shown.
        _translations.TryGetValue(item.Id, out TranslationState? state);
        item.ApplyTranslation(TranslationEnabled, state?.Text, state?.FailedForMe ?? false,
            state?.FailedForVisitor ?? false, state?.ShowOriginal ?? false);
    }

    private void NotifyTranslationStates()
    {
        foreach (string property in TranslationStateProperties)
            OnPropertyChanged(property);
        ToggleTranslationCommand.NotifyCanExecuteChanged();
        RedetectLanguageCommand.NotifyCanExecuteChanged();
        TranslateNowCommand.NotifyCanExecuteChanged();
        foreach (MessageItemViewModel item in Messages)
            ApplyTranslation(item);
    }

    private TranslationState StateOf(string messageId)
    {
        if (!_translations.TryGetValue(messageId, out TranslationState? state))
            _translations[messageId] = state = new TranslationState();
        return state;
    }

    private static string PreferredLanguageName(string tag)
    {
        // Uses only the primary subtag; for example "pt-BR" and "pt_br" both become "pt". Anything
        // not two letters or not a known code is shown as given.
        string language = tag.Split('-', '_')[0].ToLowerInvariant();
        if (language is not { Length: 2 } || !MessageTranslations.IsLanguageCode(language))
            return tag;
        return L.LanguageName(language);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVisitorSession), nameof(VisitorSessionTitle))]
    public partial VisitorSessionDetails? VisitorSession { get; private set; }

    public bool HasVisitorSession => VisitorSession != null;

    /// <summary>
    /// Null counts as not active, so the title reads as the last session.
    /// </summary>
    public string VisitorSessionTitle =>
        VisitorSession?.IsActive ?? false ? L.VisitorCurrentSession : L.VisitorLastSession;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoVisitorSession))]
    public partial bool IsSessionLoading { get; private set; }
}
