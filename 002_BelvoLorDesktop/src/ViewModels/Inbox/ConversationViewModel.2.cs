using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Contacts;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// A conversation as the reply pane shows it.
/// </summary>
public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{
    private void FillCanned()
    {
        var query = CannedSearchText.Trim();
        CannedItems.Clear();
        string? previousCategory = null;
        // Passing null leaves out the shortcut-prefix band; the picker uses the query only to
        // filter.
        foreach (var response in Ordered(null).Where(r => Matches(r, query)))
        {
            // A category header goes on the first item of each run of that category. Because
            // categories are sorted only within a language band, the same category can start a run
            // again in a later band and get a second header.
            CannedItems.Add(new CannedResponseItemViewModel(
                response, response.Category is { Length: > 0 } && response.Category != previousCategory));
            previousCategory = response.Category;
        }

        // The empty state shows only once loading has finished, so an unloaded list doesn't read
        // as "no results".
        IsCannedEmpty = CannedItems.Count == 0 && !IsCannedLoading;
    }

    private void SelectSuggestion(int index)
    {
        // Nothing to select: Math.Clamp would throw if the list is empty.
        if (Suggestions.Count == 0)
        {
            return;
        }

        // An out-of-range index lands on the nearest end: with three suggestions, -1 selects 0 and
        // 5 selects 2.
        _selectedSuggestion = Math.Clamp(index, 0, Suggestions.Count - 1);
        for (var i = 0; i < Suggestions.Count; i++)
        {
            Suggestions[i].IsSelected = i == _selectedSuggestion;
        }
    }

    private void CloseSuggestions()
    {
        // Invalidates any expansion that hasn't returned yet, and puts the selection
        // back where a fresh list expects to find it.
        _suggestionVersion++;
        // -1 means nothing is selected; SelectSuggestion never produces it.
        _selectedSuggestion = -1;
        if (Suggestions.Count > 0)
        {
            Suggestions.Clear();
        }

        IsSuggestionListOpen = false;
    }

    /// <summary>
    /// Order is the product decision: the conversation's own language first, responses
    /// without a language next, then the rest. Within each band a prefix match on the
    /// shortcut comes first, then everything goes alphabetically by category, and within
    /// it by title. The language comes from the visitor, not the operator's UI culture.
    /// </summary>
    private IEnumerable<CannedResponse> Ordered(string? query)
    {
        // The visitor's tag is reduced to its primary language, so "pt-BR" matches responses
        // tagged "pt" or "pt_PT". With no visitor language, the operator's UI language stands in.
        var language = PrimaryLanguage(Conversation?.VisitorPreferredLanguage) ?? L.Culture.TwoLetterISOLanguageName;
        // Categories and titles sort case-insensitively under the UI culture, even when the band
        // order comes from the visitor.
        var comparer = StringComparer.Create(L.Culture, ignoreCase: true);
        return _context.CannedResponses.Items
            .OrderBy(r => PrimaryLanguage(r.Locale) switch
            {
                { } primary when primary == language => 0,
                null => 1,
                _ => 2,
            })
            .ThenBy(r => query is { Length: > 0 } && (r.Shortcut?.StartsWith(query, StringComparison.OrdinalIgnoreCase) ?? false) ? 0 : 1)
            .ThenBy(r => r.Category ?? string.Empty, comparer)
            .ThenBy(r => r.Title, comparer);
    }

    /// <summary>
    /// An empty query matches every response. A missing shortcut or category is never a match.
    /// </summary>
    private static bool Matches(CannedResponse response, string query) =>
        query.Length == 0
        || response.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
        || response.Content.Contains(query, StringComparison.OrdinalIgnoreCase)
        || (response.Shortcut?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
        || (response.Category?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);

    // A leading slash means a search, not a command (H23): "/stripe" finds a saved answer
    // in the picker instead of being sent as text.
    private static string? SlashQuery(string draft) =>
        draft.Length > 0 && draft[0] == '/' && !draft.Contains('\n') ? draft[1..].Trim() : null;

    /// <summary>
    /// "en_US" gives "en" and " PT-br" gives "pt"; null, empty or whitespace gives null, which
    /// sorts into the no-language band.
    /// </summary>
    private static string? PrimaryLanguage(string? tag) =>
        string.IsNullOrWhiteSpace(tag) ? null : tag.Split('-', '_')[0].Trim().ToLowerInvariant();

    public event EventHandler<Contact>? ContactAreaRequested;

    /// <summary>
    /// There is a contact card to resolve only for a known visitor. A conversation whose
    /// visitor is unknown (<c>00000000-…</c>) cannot have one, so the reply header shows
    /// no button at all rather than a disabled one.
    /// </summary>
    public bool OffersContactCard => CardVisitorId is not null;

    private string? CardVisitorId => Conversation is { } conversation
        ? ConversationText.VisitorId(conversation) is { } id && id != "00000000-0000-0000-0000-000000000000" ? id : null
        : null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasContact), nameof(HasNoContact))]
    public partial ContactDetails? VisitorContact { get; private set; }

    public bool HasContact => VisitorContact is not null;

    /// <summary>
    /// The lookup returned "no contact with this visitor" — distinct from <see cref="IsContactLoading"/>
    /// and <see cref="ContactError"/>, where there may be one that hasn't answered yet (F33).
    /// </summary>
    public bool HasNoContact => _contactLoadedAt is not null && VisitorContact is null
        && ContactError is null && !IsContactLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoContact))]
    public partial bool IsContactLoading { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasContactError), nameof(HasNoContact), nameof(OffersCreateContact))]
    public partial string? ContactError { get; private set; }

    public bool HasContactError => ContactError is not null;

    [RelayCommand]
    private async Task LoadContactCardAsync()
    {
        // && binds tighter than ||, so this skips when there is no known visitor, when a load is
        // already running, or when the last load succeeded and is either younger than
        // ContactCardMaxAge or the context is paused. A load that ended in an error is always
        // tried again.
        if (CardVisitorId is not { } visitorId
            || IsContactLoading || _contactLoadedAt is { } fresh
                && ((_context.Time.GetUtcNow() - fresh < ContactCardMaxAge && ContactError is null)
                    || _context.IsPaused && ContactError is null))
        {
            return;
        }

        // Each load takes a new generation. A load that returns after a newer one has started
        // drops its result and its error, and only the newest load clears IsContactLoading, so a
        // slow earlier lookup can't overwrite a later card.
        var generation = ++_contactGeneration;
        IsContactLoading = true;
        ContactError = null;
        try
        {
            var contact = await _context.Api.GetContactByVisitorAsync(visitorId);
            if (generation != _contactGeneration)
            {
                return;
            }

            // A contact carrying DeletedAt counts as no contact, so the card shows the "no
            // contact" state and can offer creation.
            VisitorContact = contact is null || contact.DeletedAt is not null ? null : new ContactDetails(contact);
            _contactLoadedAt = _context.Time.GetUtcNow();
        }
        catch (Exception error)
        {
            if (generation != _contactGeneration)
            {
                return;
            }

            _context.Observe(error);
            ContactError = ApiErrorText.Describe(error).Message;
        }
        finally
        {
            if (generation == _contactGeneration)
            {
                IsContactLoading = false;
                // HasNoContact also depends on _contactLoadedAt, which raises no change of its
                // own, so it is announced here once loading is over.
                OnPropertyChanged(nameof(HasNoContact));
            }
        }
    }

    public event EventHandler? ContactCreated;

    /// <summary>
    /// A read-only tenant may read the directory but not write to it — no affordance to
    /// create a contact, either.
    /// </summary>
    public bool OffersCreateContact => HasNoContact && !_context.IsTenantReadOnly;

    [ObservableProperty]
    public partial string? NewContactEmail { get; set; }

    [ObservableProperty]
    public partial string? NewContactName { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNewContactError))]
    public partial string? NewContactError { get; private set; }

    public bool HasNewContactError => NewContactError is not null;

    [ObservableProperty]
    public partial bool IsCreatingContact { get; private set; }

    [RelayCommand]
    private async Task CreateContactAsync()
    {
        // OffersCreateContact is checked again because the command can run after a contact has
        // turned up or while the tenant is read-only.
        if (!OffersCreateContact || IsCreatingContact || CardVisitorId is not { } visitorId)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(NewContactEmail))
        {
            NewContactError = L.ContactEmailRequired;
            return;
        }

        IsCreatingContact = true;
        NewContactError = null;
        try
        {
            // A blank or whitespace-only name is sent as null rather than as an empty string.
            var name = (NewContactName ?? string.Empty).Trim();
            var created = await _context.Api.CreateContactAsync(new ContactDraft(
                NewContactEmail!, name.Length > 0 ? name : null, VisitorId: visitorId));
            if (created is not null)
            {
                VisitorContact = new ContactDetails(created);
                _contactLoadedAt = _context.Time.GetUtcNow();
            }
            else
            {
                // Only the visitor link was attached to an existing contact, not a new
                // one — resolve the card again rather than building one from a null.
                _contactLoadedAt = null;
                // _contactLoadedAt was cleared just above so the freshness check in
                // LoadContactCardAsync doesn't skip this reload.
                await LoadContactCardAsync();
            }

            // _contactLoadedAt changed outside an observable property, so HasNoContact is
            // announced by hand.
            OnPropertyChanged(nameof(HasNoContact));
            ContactCreated?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException error) when (error.Code is "ERR_VALIDATION_ERROR" or "ERR_INVALID_VISITOR")
        {
            // An invalid visitor gets its own message; a validation error names the email only
            // when the server points at that field, otherwise a general contact message.
            NewContactError = error.Code == "ERR_INVALID_VISITOR"
                ? L.ErrorInvalidVisitor
                : ContactValidation.FieldOf(error, true) == "email" ? L.EmailInvalid : L.ContactInvalid;
        }
        catch (Exception error)
        {
            // Any other failure is reported globally and leaves NewContactError empty;
            // ContactCreated is not raised.
            _context.Report(error);
        }
        finally
        {
            IsCreatingContact = false;
        }
    }

    [RelayCommand]
    private void OpenContactInArea()
    {
        if (VisitorContact?.Contact is { } contact)
        {
            ContactAreaRequested?.Invoke(this, contact);
        }
    }

    // --- Copiloto (H18) -----------------------------------------------------------

    /// <summary>Which action, if any, the service is working on right now.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(
        nameof(CopilotSuggestCommand), nameof(CopilotSummarizeCommand),
        nameof(CopilotSentimentCommand), nameof(CopilotImproveCommand))]
    [NotifyPropertyChangedFor(nameof(IsCopilotThinking))]
    public partial CopilotAction? RunningCopilotAction { get; private set; }

    /// <summary>
    /// One line of feedback about the last Copilot action: that a suggestion was trimmed
    /// once applied, or that a result was copied. Not a card, because it isn't
    /// about a result.
    /// </summary>
    [ObservableProperty]
    public partial string? CopilotNotice { get; private set; }

    /// <summary>The send of the last Copilot feedback, if any.</summary>
    internal Task? PendingCopilotFeedback { get; private set; }

    /// <summary>Copilot is offered in a writable, open conversation while the add-on is enabled.</summary>
    public bool OffersCopilot => CanWrite && !IsClosed && !_context.CopilotDisabled;

    /// <summary>
    /// Only one Copilot action runs at a time for the conversation.
    /// </summary>
    public bool CanUseCopilot => OffersCopilot && !IsCopilotOffForConversation && RunningCopilotAction is null;

    /// <summary>Each action has its own switch for the conversation; the shared one is in <see cref="CanUseCopilot"/>.</summary>
    public bool CanSuggestReply => CanRun(CopilotAction.Suggest);
    public bool CanSummarize => CanRun(CopilotAction.Summarize);
    public bool CanAnalyzeSentiment => CanRun(CopilotAction.Sentiment);
    /// <summary>
    /// The limit applies to the trimmed draft, so 5,003 characters ending in three spaces still
    /// counts as 5,000 and can be improved.
    /// </summary>
    public bool CanImproveDraft => CanRun(CopilotAction.Improve) && !string.IsNullOrWhiteSpace(DraftText) && !IsDraftTooLongToImprove;

    /// <summary>
    /// Why "Improve tone" can't run for this draft, when that is the reason — empty while
    /// it can, so neither the button nor the card rendering it reads as disabled.
    /// </summary>
    public string? ImproveHintText => OffersCopilot && IsDraftTooLongToImprove
        ? L.CopilotImproveTooLong
        : null;

    public bool HasImproveHint => ImproveHintText is not null;

    /// <summary>The server caps a prompt at 5,000 characters; a longer draft would only come back as a validation error.</summary>
    private bool IsDraftTooLongToImprove => DraftText.Trim().Length > 5000;

    private bool CanRun(CopilotAction action) => CanUseCopilot && !_deniedCopilotActions.Contains(action);

    /// <summary>There is something to show for this conversation.</summary>
    public bool HasCopilotCards => CopilotCards.Count > 0;

    /// <summary>
    /// Why Copilot cannot be used here right now when that is the reason, and null otherwise.
    /// The whole add-on goes when the AI runs out of budget, so the text does not speak of
    /// money; but a missing API key is a different problem for the same option (#10245).
    /// </summary>
    public string? CopilotBlockedText => IsCopilotOffForConversation
        ? L.CopilotOffForConversation
        : _context.CopilotDisabled
            ? _context.IsCopilotLockedForMissingAi ? L.CopilotBlockedAiNotConfigured : L.CopilotBlockedByPlan
            : null;

    /// <summary>Asks the service for a reply suggestion for this conversation.</summary>
    [RelayCommand(CanExecute = nameof(CanSuggestReply))]
    private Task CopilotSuggestAsync() => RunCopilotAsync(
        CopilotAction.Suggest, L.CopilotSuggestionTitle,
        async () => await _context.Api.SuggestReplyAsync(Id) is { } suggestion
            ? (suggestion.Text, (string?)suggestion.Id, suggestion.Sources)
            : (null, null, (IReadOnlyList<KnowledgeSource>)[]));

    [RelayCommand(CanExecute = nameof(CanSummarize))]
    private Task CopilotSummarizeAsync() => RunCopilotAsync(
        CopilotAction.Summarize, L.CopilotSummaryTitle,
        async () => (await _context.Api.SummarizeConversationAsync(Id))?.Text);

    [RelayCommand(CanExecute = nameof(CanAnalyzeSentiment))]
    private Task CopilotSentimentAsync() => RunCopilotAsync(
        CopilotAction.Sentiment, L.CopilotSentimentTitle,
        async () => (await _context.Api.AnalyzeSentimentAsync(Id)) is { } sentiment ? L.SentimentLabel(sentiment.Label) : null);

    [RelayCommand(CanExecute = nameof(CanImproveDraft))]
    private Task CopilotImproveAsync(string? tone)
    {
        // The run spans several awaits but its text work reads the draft only here; the button
        // only shows for a short, non-blank draft, so a longer one never starts.
        var draft = DraftText.Trim();
        if (draft.Length > 5000)
        {
            return Task.CompletedTask;
        }

        // An unrecognised tone is sent as no tone, and the card title drops it too.
        var knownTone = CopilotTones.IsKnown(tone) ? tone : null;
        return RunCopilotAsync(
            CopilotAction.Improve, L.CopilotImprovedTitleFor(knownTone),
            async () => (await _context.Api.ImproveDraftAsync(draft, knownTone))?.Text);
    }

    [RelayCommand]
    private void ApplyCopilot(CopilotCardViewModel card)
    {
        if (!card.CanApply || !CanCompose)
        {
            return;
        }

        if (!IsReplyMode)
        {
            CopilotNotice = L.CopilotOnlyInReply;
            return;
        }

        var current = DraftText;
        // Improve replaces the whole draft. Other results are appended with one space unless the
        // draft already ends in whitespace: "Hi" plus "Thanks" gives "Hi Thanks", while "Hi\n"
        // plus "Thanks" gives "Hi\nThanks".
        var merged = card.Kind == CopilotAction.Improve || current.Length == 0
            ? card.Text
            : current + (char.IsWhiteSpace(current[^1]) ? string.Empty : " ") + card.Text;

        // The draft is capped at 10,000 characters. A 9,990-character draft plus a space and a
        // 20-character suggestion makes 10,011, so it is cut to 10,000 and the trimmed notice
        // shows; any other apply clears the notice.
        CopilotNotice = merged.Length > 10000 ? L.CopilotTrimmed : null;
        DraftText = merged.Length > 10000 ? merged[..10000] : merged;
        ComposerFocusRequested?.Invoke(this, EventArgs.Empty);

        if (card.SuggestionId is { } suggestionId)
        {
            // The feedback records the card's own text, not the merged draft.
            _copilotFeedback.Applied(suggestionId, card.Text);
        }
    }

    [RelayCommand]
    private async Task CopyCopilotAsync(CopilotCardViewModel card)
    {
        var copied = await _context.Clipboard.CopyAsync(card.Text);
        // A failed copy clears the notice so an older one isn't left standing.
        CopilotNotice = copied ? L.CopilotCopied : null;
        if (copied && card.SuggestionId is { } suggestionId)
        {
            _copilotFeedback.Copied(suggestionId);
        }
    }

    [RelayCommand]
    private void DismissCopilot(CopilotCardViewModel card)
    {
        if (card.SuggestionId is { } suggestionId && _copilotFeedback.TryDismiss(suggestionId))
        {
            // A suggestion is dismissed only once, so its feedback is sent only once.
            SendCopilotFeedback([new CopilotFeedbackItem(suggestionId, CopilotFeedback.Dismissed, null)]);
        }

        // The card is removed even when it has no id or its dismissal was already recorded.
        CopilotCards.Remove(card);
        OnPropertyChanged(nameof(HasCopilotCards));
        CopilotNotice = null;
    }

    /// <summary>
    /// Adds a card for a suggestion. A suggestion without an id whose text is already
    /// shown is not added again.
    /// </summary>
    internal void AddCopilotSuggestion(
        string text,
        string? suggestionId = null,
        IReadOnlyList<KnowledgeSource>? sources = null)
    {
        // Only an empty text is dropped; whitespace-only text still makes a card.
        if (text.Length == 0)
        {
            return;
        }

        // Suggestions with an id are not compared by text; only a settled id keeps one out.
        if (suggestionId is { } id)
        {
            // A suggestion whose fate is already on record — it was sent or dismissed,
            // never to be offered again — must not come back as a fresh suggestion.
            if (_copilotFeedback.IsSettled(id))
            {
                return;
            }
        }
        else if (CopilotCards.Any(card => card.Kind == CopilotAction.Suggest && card.Text == text))
        {
            return;
        }

        Show(CopilotAction.Suggest, L.CopilotSuggestionTitle, text, suggestionId, sources);
    }

    private void SendCopilotFeedback(IReadOnlyList<CopilotFeedbackItem> items)
    {
        // Feedback that can't be sent now is dropped, not queued for later.
        if (items.Count == 0 || _lifetime.IsCancellationRequested || _context.IsPaused
            || _context.IsReadOnly || _context.CopilotDisabled)
        {
            return;
        }

        // Only the latest send is kept here; an earlier send still running is no longer reachable
        // through this property.
        PendingCopilotFeedback = SendCopilotFeedbackAsync(items, _lifetime.Token);
    }

    private async Task SendCopilotFeedbackAsync(
        IReadOnlyList<CopilotFeedbackItem> items,
        CancellationToken cancellationToken)
    {
        // Items go one at a time, and a failure on one does not stop the rest.
        foreach (var item in items)
        {
            try
            {
                await _context.Api.SendCopilotFeedbackAsync(
                    item.SuggestionId, item.Action, item.FinalText, cancellationToken);
            }
            catch (ApiException error)
            {
                // Only API errors are passed to Observe; any other failure is ignored.
                _context.Observe(error);
            }
            catch (Exception)
            {
                // Feedback is quality telemetry, not a user task: a network problem
                // must not turn an applied suggestion into an error.
            }
        }
    }

    /// <summary>Plain result shape for the actions that carry no sources.</summary>
    private Task RunCopilotAsync(CopilotAction action, string title, Func<Task<string?>> call) =>
        RunCopilotAsync(action, title, async () => (await call(), (string?)null,
            (IReadOnlyList<KnowledgeSource>)[]));
}
