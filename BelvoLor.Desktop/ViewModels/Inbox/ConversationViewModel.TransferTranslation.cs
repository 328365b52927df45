/*
 * Handles the conversation's transfer and assign dialog and its translation controls. Opening the
 * dialog clears any earlier choice, loads team members and departments together, and fills the
 * filtered lists. Picking a person or department stores it in _pendingPerson or _pendingDepartment
 * and shows a confirmation question. Confirming sends the API call through RunActionAsync and
 * closes the dialog on success. Translation is switched, re-detected or run at once through the
 * API, while realtime translation events update per-message state in _translations, which
 * ApplyTranslation pushes to each message item. Every change to the pending fields or the
 * switch-off flags must be followed by NotifyAssignOther or NotifyTranslationStates.
 */
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Visitors;
using BelvoLor.Client;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;

#pragma warning disable MVVMTK0050

namespace BelvoLor.Desktop.ViewModels.Inbox;

public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVisitorSession), nameof(VisitorSessionTitle))]
    public partial VisitorSessionDetails? VisitorSession { get; private set; }

    public bool HasVisitorSession => VisitorSession is not null;

    /// <summary>
    /// The current-session title is used only when the session exists and IsActive is true; a null
    /// or inactive session gets the last-session text.
    /// </summary>
    public string VisitorSessionTitle => VisitorSession?.IsActive == true
        ? L.VisitorCurrentSession
        : L.VisitorLastSession;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoVisitorSession))]
    public partial bool IsSessionLoading { get; private set; }

    [ObservableProperty]
    public partial string? TransferConfirmationText { get; private set; }

    [ObservableProperty]
    public partial bool ShowTransferNote { get; private set; }


    /// <summary>
    /// TransferNoteCounter and IsTransferNoteTooLong are refreshed by the NotifyPropertyChangedFor
    /// on TransferNote below.
    /// </summary>
    public string TransferNoteCounter => L.TransferNoteCounter(TransferNote.Length);
    /// <summary>
    /// The check is strictly greater, so a note of exactly MaxTransferNoteLength characters is
    /// still allowed.
    /// </summary>
    public bool IsTransferNoteTooLong => TransferNote.Length > BelvoLorApi.MaxTransferNoteLength;

    public bool OffersTransfer => CanWrite && !OffersTakeOver && !IsClosed;
    public bool CanTransfer => OffersTransfer && !IsBusy;

    /// <summary>
    /// A department target ignores the note, because that path never shows or sends one. A person
    /// target also needs the note within the limit, so a note one character over the maximum turns
    /// this false.
    /// </summary>
    public bool CanConfirmTransfer =>
        ShowTransferConfirmation
        && CanTransfer
        && (_pendingDepartment is not null
            || (_pendingPerson is not null && !IsTransferNoteTooLong));

    public bool OffersAssignOther => ShowTransferConfirmation && _pendingPerson is not null;

    /// <summary>
    /// Assigning to someone else sends no note, so it needs a blank note and a person who is not
    /// already the assignee; AssignOtherHint gives the reason when this is false.
    /// </summary>
    public bool CanConfirmAssignOther =>
        OffersAssignOther
        && CanTransfer
        && string.IsNullOrWhiteSpace(TransferNote)
        && !IsPendingPersonResponsible;


    public bool HasAssignOtherHint => AssignOtherHint is not null;

    public string AssignOtherExplanation =>
        _pendingPerson is null ? string.Empty : L.AssignOtherExplanation(_pendingPerson.DisplayName);

    /// <summary>
    /// False when Conversation is null or has no assignee; true only when the assignee id equals
    /// the pending person's UserId.
    /// </summary>
    private bool IsPendingPersonResponsible =>
        _pendingPerson is not null
        && Conversation?.AssignedUserId is { } assignee
        && assignee == _pendingPerson.UserId;

    [RelayCommand(CanExecute = nameof(CanTransfer))]
    private Task OpenTransferAsync() => OpenTransferDialogAsync(assignOnly: false);

    [RelayCommand(CanExecute = nameof(CanTransfer))]
    private Task OpenAssignOtherAsync() => OpenTransferDialogAsync(assignOnly: true);

    private async Task OpenTransferDialogAsync(bool assignOnly)
    {
        // CancelTransfer clears the target and note left from an earlier opening. It also sets
        // IsTransferDialogOpen to false, which is set back to true just below.
        CancelTransfer();
        ShowAssignConfirmation = false;
        IsAssignOnly = assignOnly;
        IsTransferDialogOpen = true;
        TransferSearchText = string.Empty;
        IsTeamLoading = true;
        // The first fill shows whatever the caches already hold while IsTeamLoading is true, so
        // IsTeamEmpty stays false. The second fill after loading uses the fresh items.
        FillTeam();

        // Both loaders catch their own exceptions, so WhenAll does not throw and IsTeamLoading is
        // always reset.
        await Task.WhenAll(LoadTeamAsync(), LoadDepartmentsAsync());
        IsTeamLoading = false;
        FillTeam();
    }

    /// <summary>Выбранное из списка — переключение ничего не меняет, пока не подтверждено.</summary>
    [RelayCommand]
    private void SelectTransfer(TeamMemberItemViewModel member)
    {
        // The command has no CanExecute, so availability is checked here.
        if (!CanTransfer)
        {
            return;
        }

        // Picking the same person again keeps the typed note; switching to a different person
        // clears it.
        if (_pendingPerson?.UserId != member.UserId)
        {
            TransferNote = string.Empty;
        }

        _pendingPerson = member;
        _pendingDepartment = null;
        TransferTargetName = member.DisplayName;
        TransferTargetText = member.AutomationName;
        // In assign-only mode the note field stays hidden.
        AskTransfer(L.TransferPersonQuestion(member.DisplayName), withNote: !IsAssignOnly);
    }




    [RelayCommand]
    private void ChangeTransferTarget()
    {
        // Unlike CancelTransfer, this keeps the dialog open and the note text, returning only to
        // the list of targets.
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
    /// Перевод уже не доступен — окно с вопросом закрывается само.
    /// </summary>
    private void CloseTransferQuestionIfUnavailable()
    {
        // The question panel is closed only if it is showing and transfer is no longer offered.
        // The notifications are sent in every case, because the CanTransfer inputs may have
        // changed.
        if (ShowTransferConfirmation && !OffersTransfer)
        {
            IsTransferDialogOpen = false;
            ShowTransferConfirmation = false;
            ShowTransferNote = false;
        }

        NotifyAssignOther();
    }

    /// <summary>
    /// The pending fields are plain fields that raise no change events, so every change to them
    /// must be followed by this call to refresh the dependent properties and both confirm commands.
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
        ShowAssignConfirmation = false;
        TransferConfirmationText = question;
        ShowTransferNote = withNote;
        ShowTransferConfirmation = true;
        NotifyAssignOther();
        // TransferPicked is raised last, so its handlers see the confirmation panel already shown.
        TransferPicked?.Invoke(this, EventArgs.Empty);
    }

    private async Task LoadTeamAsync()
    {
        try
        {
            await _context.TeamMembers.GetAsync();
        }
        catch (Exception ex)
        {
            // The error is reported and swallowed; the list is then filled from whatever
            // TeamMembers.Items holds.
            _context.Report(ex);
        }
    }



    /// <summary>
    /// An empty query matches every member; a null Email counts as no match.
    /// </summary>
    private static bool Matches(TeamMember member, string query) =>
        query.Length == 0
        || member.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
        || (member.Email?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Один запрос перевода на диалог за раз.
    /// </summary>
    [ObservableProperty]
    public partial bool IsTranslationBusy { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTranslationResult))]
    public partial string? TranslationResult { get; private set; }

    public bool HasTranslationResult => TranslationResult is not null;

    public bool TranslationEnabled => Conversation?.TranslationEnabled == true;

    /// <summary>
    /// False while a translation request runs, which keeps one request per conversation at a time,
    /// and permanently once _translationSwitchOff is set after a refusal.
    /// </summary>
    public bool CanSwitchTranslation =>
        Conversation is not null && !_context.IsReadOnly && !_translationSwitchOff && !IsTranslationBusy;


    public string TranslationToolTip =>
        L.TranslationToolTip(TranslationEnabled, DetectedLanguage is { } language ? L.LanguageName(language) : null);

    public string DetectedLanguageText => DetectedLanguage is { } language
        ? L.DetectedLanguage(L.LanguageName(language))
        : L.LanguageNotDetected;

    public string PreferredLanguageText
    {
        get
        {
            var tag = Conversation?.VisitorPreferredLanguage;
            return string.IsNullOrEmpty(tag) ? string.Empty : L.PreferredLanguage(PreferredLanguageName(tag));
        }
    }

    public bool HasPreferredLanguage => PreferredLanguageText.Length > 0;


    /// <summary>
    /// This also needs translation turned on, no lock on the "translate_now" key, and the current
    /// time at or past _translateNowBlockedUntil.
    /// </summary>
    public bool CanTranslateNow =>
        CanSwitchTranslation && TranslationEnabled && !_translateNowOff
        && !_context.IsLocked("translate_now") && _context.Time.GetUtcNow() >= _translateNowBlockedUntil;


    /// <summary>
    /// The hint appears when translate-now would be offered but is unusable because translation is
    /// off.
    /// </summary>
    public bool ShowTranslateNowHint => OffersTranslateNow && !TranslationEnabled;

    /// <summary>Определенный язык посетителя — без него распоряжаться переводом нечем.</summary>
    private string? DetectedLanguage => Conversation?.TranslationDetectedSource is { Length: > 0 } source ? source : null;

    [RelayCommand(CanExecute = nameof(CanSwitchTranslation))]
    private Task ToggleTranslationAsync() => SetTranslationAsync(!TranslationEnabled, detectedSource: null);


    [RelayCommand(CanExecute = nameof(CanTranslateNow))]
    private async Task TranslateNowAsync()
    {
        IsTranslationBusy = true;
        TranslationResult = null;
        try
        {
            // Existing messages are translated into the operator's language, and the returned
            // count goes into the result text.
            var translated = await _context.Api.TranslateConversationNowAsync(Id, _context.Me.Language);
            TranslationResult = L.TranslatedMessages(translated);

            await ReloadAsync();
        }
        catch (TaskCanceledException)
        {
            // A cancelled task is treated as still running on the server. The button is blocked
            // for TranslateNowBlock, and a reload is scheduled after TranslateNowReload to pick up
            // the results.
            TranslationResult = L.TranslateNowStillRunning;
            _translateNowBlockedUntil = _context.Time.GetUtcNow() + TranslateNowBlock;
            AfterAsync(TranslateNowReload, () => ReloadAsync());
        }
        catch (ApiException ex) when (ex.Code == "ERR_FEATURE_NOT_AVAILABLE")
        {
            // Locking "translate_now" hides the action through OffersTranslateNow and
            // CanTranslateNow, and a plan-restriction message is reported instead of the raw
            // error.
            _context.Lock("translate_now");
            _context.Observe(ex);
            _context.Report(new PlanRestrictionException(L.TranslateNowNotInPlan));
        }
        catch (ApiException ex)
        {
            // An unavailable translation service or a refusal hides translate-now for this view
            // model; any other API error is only reported.
            if (ex.Code == "ERR_TRANSLATION_UNAVAILABLE" || IsRefused(ex))
            {
                _translateNowOff = true;
            }
            _context.Report(ex);
        }
        catch (Exception ex)
        {
            _context.Report(ex);
        }
        finally
        {
            // IsTranslationBusy has no dependent-property links, so the finally block refreshes
            // every translation property and command by hand.
            IsTranslationBusy = false;
            NotifyTranslationStates();
        }
    }

    [RelayCommand]
    private void ToggleMessageTranslation(MessageItemViewModel item)
    {
        // StateOf creates the entry if it is missing, so the show-original choice is kept even
        // before a translation arrives.
        var state = StateOf(item.Id);
        state.ShowOriginal = !state.ShowOriginal;
        ApplyTranslation(item);
    }

    public void OnTranslation(TranslationEvent translation)
    {
        var state = StateOf(translation.MessageId);

        // A target equal to the operator's language is the operator's translation; any other
        // target counts as the visitor's.
        var mine = translation.Target == _context.Me.Language;
        // A failure sets the flag for its side. A success in the operator's language stores the
        // text and clears FailedForMe. A success for the visitor changes nothing, and
        // FailedForVisitor is never cleared here.
        if (translation.Failed)
        {
            if (mine)
            {
                state.FailedForMe = true;
            }
            else
            {
                state.FailedForVisitor = true;
            }
        }
        else if (mine)
        {
            state.Text = translation.Content;
            state.FailedForMe = false;
        }

        // Every message item with the matching id is updated, not just the first.
        foreach (var item in Messages)
        {
            if (item.Id == translation.MessageId)
            {
                ApplyTranslation(item);
            }
        }
    }


    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, the last case means a 403 response that carries no
    /// error code.
    /// </summary>
    private static bool IsRefused(ApiException error) =>
        ApiErrorCodes.IsPermissionError(error.Code)
        || error.Code == "ERR_LITE_SEAT_RESTRICTED"
        || error.StatusCode == HttpStatusCode.Forbidden && error.Code is null;

    private void ApplyTranslation(MessageItemViewModel item)
    {
        // TryGetValue is used instead of StateOf, so rendering never creates entries. A message
        // without state gets null text and all flags false.
        _translations.TryGetValue(item.Id, out var state);

        item.ApplyTranslation(
            TranslationEnabled,
            state?.Text,
            state?.FailedForMe == true,
            state?.FailedForVisitor == true,
            state?.ShowOriginal == true);
    }

    /// <summary>The translation properties computed from the header and the switch-off flags.</summary>
    private static readonly string[] TranslationStateProperties =
    [
        nameof(TranslationEnabled), nameof(OffersTranslationSwitch), nameof(CanSwitchTranslation),
        nameof(TranslationToolTip), nameof(DetectedLanguageText), nameof(PreferredLanguageText),
        nameof(HasPreferredLanguage), nameof(CanRedetectLanguage), nameof(OffersTranslateNow),
        nameof(CanTranslateNow), nameof(ShowTranslateNowHint),
    ];

    /// <summary>
    /// This is called after any request that can change the header, the busy flag or the switch-off
    /// flags.
    /// </summary>
    private void NotifyTranslationStates()
    {
        foreach (var property in TranslationStateProperties)
        {
            OnPropertyChanged(property);
        }
        ToggleTranslationCommand.NotifyCanExecuteChanged();
        RedetectLanguageCommand.NotifyCanExecuteChanged();
        TranslateNowCommand.NotifyCanExecuteChanged();

        // Every message is re-rendered, because TranslationEnabled may have changed.
        foreach (var item in Messages)
        {
            ApplyTranslation(item);
        }
    }

    private TranslationState StateOf(string messageId)
    {
        if (!_translations.TryGetValue(messageId, out var state))
        {
            _translations[messageId] = state = new TranslationState();
        }

        return state;
    }

    /// <summary>
    /// От сырого тэга сервера (<c>es</c>, <c>pt-BR</c>) до слова на языке оператора. Не
    /// распознается — показ сырым.
    /// </summary>
    private static string PreferredLanguageName(string tag)
    {
        // For example, "pt-BR" and "pt_BR" both give "pt". Only a two-letter code that
        // MessageTranslations knows gets a localized name; anything else, like a three-letter
        // code, is shown as the raw tag.
        var code = tag.Split('-', '_')[0].ToLowerInvariant();
        return code is { Length: 2 } && MessageTranslations.IsLanguageCode(code) ? L.LanguageName(code) : tag;
    }

    /// <summary>
    /// Any edit to the note refreshes the counter, the length check, the assign hint and both
    /// confirm commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransferNoteCounter), nameof(IsTransferNoteTooLong), nameof(AssignOtherHint), nameof(HasAssignOtherHint))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmTransferCommand), nameof(ConfirmAssignOtherCommand))]
    public partial string TransferNote { get; set; } = string.Empty;

    /// <summary>
    /// Null means nothing needs explaining. The already-responsible message takes precedence over
    /// the note message.
    /// </summary>
    public string? AssignOtherHint
    {
        get
        {
            if (!OffersAssignOther)
                return null;
            if (IsPendingPersonResponsible)
                return L.AssignOtherAlreadyResponsible(_pendingPerson!.DisplayName);
            return string.IsNullOrWhiteSpace(TransferNote) ? null : L.AssignOtherNeedsNoNote;
        }
    }

    [RelayCommand]
    private void SelectDepartment(DepartmentItemViewModel department)
    {
        if (!CanTransfer)
            return;
        // TransferNote is not cleared here; it stays in memory but is ignored by
        // CanConfirmTransfer and never sent on the department path.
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
        // Only one target is set at a time, because each selector clears the other.
        if (_pendingPerson is { } person)
        {
            // A whitespace-only note is sent as null, and the reload callback is passed only when
            // a note was actually sent.
            string? note = string.IsNullOrWhiteSpace(TransferNote) ? null : TransferNote;
            done = await RunActionAsync(
                () => _context.Api.TransferConversationAsync(Id, person.UserId, note),
                null,
                note == null ? null : ReloadAsync,
                error =>
                {
                    // These errors invalidate the team cache, so the next time the dialog opens it
                    // fetches a fresh list.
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
                    // A stale department invalidates the department cache. A missing feature locks
                    // "departments", so FillTeam and LoadDepartmentsAsync skip them from then on.
                    if (error.Code is "ERR_INVALID_DEPARTMENT" or "ERR_DEPARTMENT_NO_AGENTS")
                        _context.Departments.Invalidate();
                    if (error.Code == "ERR_FEATURE_NOT_AVAILABLE")
                        _context.Lock("departments");
                });
        }
        else
        {
            return;
        }

        // The dialog closes and clears its state only on success; after a failure it stays open so
        // another target can be chosen.
        if (done)
            CancelTransfer();
    }

    [RelayCommand(CanExecute = nameof(CanConfirmAssignOther))]
    private async Task ConfirmAssignOtherAsync()
    {
        // The person is copied to a local so the lambda keeps its target across the await. The
        // condition is checked again because a command can still run after its state changes.
        TeamMemberItemViewModel? person = _pendingPerson;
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

    private async Task LoadDepartmentsAsync()
    {
        // The failure flag is reset so that an earlier failure does not hide the list. A locked
        // feature skips the request entirely.
        _departmentsFailed = false;
        if (_context.IsLocked("departments"))
            return;
        try
        {
            await _context.Departments.GetAsync();
        }
        catch (ApiException error)
        {
            _context.Observe(error);
            if (error.Code == "ERR_FEATURE_NOT_AVAILABLE")
                _context.Lock("departments");
            // The failure flag hides departments in FillTeam; team members are still shown.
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
        // Names are sorted case-insensitively using the rules of the operator's UI culture.
        StringComparer comparer = StringComparer.Create(L.Culture, true);

        TeamMembers.Clear();
        // Only assignable members are listed, and the current user is always left out.
        foreach (TeamMember member in _context.TeamMembers.Items
                     .Where(m => m.IsAssignable && !_context.Me.Is(m.UserId) && Matches(m, query))
                     .OrderBy(m => m.DisplayName, comparer))
        {
            TeamMembers.Add(new TeamMemberItemViewModel(member));
        }

        Departments.Clear();
        if (!_departmentsFailed && !_context.IsLocked("departments"))
        {
            foreach (Department department in _context.Departments.Items
                         .Where(d => query.Length == 0 || d.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(d => d.Name, comparer))
            {
                Departments.Add(new DepartmentItemViewModel(department));
            }
        }

        HasDepartments = Departments.Count > 0;
        // The team is reported empty only after loading has finished.
        IsTeamEmpty = TeamMembers.Count == 0 && !IsTeamLoading;
    }

    /// <summary>
    /// The same as CanSwitchTranslation without the busy check, so the switch stays visible while a
    /// request runs.
    /// </summary>
    public bool OffersTranslationSwitch =>
        Conversation is not null && !_context.IsReadOnly && !_translationSwitchOff;

    public bool CanRedetectLanguage => CanSwitchTranslation && DetectedLanguage != null;

    public bool OffersTranslateNow =>
        OffersTranslationSwitch && !_translateNowOff && !_context.IsLocked("translate_now");

    [RelayCommand(CanExecute = nameof(CanRedetectLanguage))]
    private Task RedetectLanguageAsync() => SetTranslationAsync(TranslationEnabled, string.Empty);

    private async Task SetTranslationAsync(bool enabled, string? detectedSource)
    {
        IsTranslationBusy = true;
        try
        {
            Conversation? conversation = await _context.Api.SetConversationTranslationAsync(Id, enabled, detectedSource);
            // If the server returns the updated conversation, it is applied directly and the
            // return still runs the finally block; otherwise the header is reloaded.
            if (conversation is not null)
            {
                ApplyConversation(conversation);
                return;
            }
            await ReloadHeaderAsync();
        }
        catch (Exception error)
        {
            // A refusal hides the switch permanently through _translationSwitchOff.
            if (error is ApiException apiError && IsRefused(apiError))
                _translationSwitchOff = true;
            _context.Report(error);
            // The header reload is not awaited; it brings the switch back in line with the server
            // after the failure.
            _ = ReloadHeaderAsync();
        }
        finally
        {
            IsTranslationBusy = false;
            NotifyTranslationStates();
        }
    }
}
