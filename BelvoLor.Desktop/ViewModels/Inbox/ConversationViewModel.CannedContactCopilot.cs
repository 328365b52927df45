using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Contacts;
using BelvoLor.Client.Realtime;
using BelvoLor.Client;
using System.Diagnostics.CodeAnalysis;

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


    /// <summary>
    /// "en_US" gives "en" and " PT-br" gives "pt"; null, empty or whitespace gives null, which
    /// sorts into the no-language band.
    /// </summary>
    private static string? PrimaryLanguage(string? tag) =>
        string.IsNullOrWhiteSpace(tag) ? null : tag.Split('-', '_')[0].Trim().ToLowerInvariant();


    /// <summary>
    /// There is a contact card to resolve only for a known visitor. A conversation whose
    /// visitor is unknown (<c>00000000-…</c>) cannot have one, so the reply header shows
    /// no button at all rather than a disabled one.
    /// </summary>
    public bool OffersContactCard => CardVisitorId is not null;


    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasContact), nameof(HasNoContact))]
    public partial ContactDetails? VisitorContact { get; private set; }

    public bool HasContact => VisitorContact is not null;


    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoContact))]
    public partial bool IsContactLoading { get; private set; }


    public bool HasContactError => ContactError is not null;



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


    /// <summary>
    /// One line of feedback about the last Copilot action: that a suggestion was trimmed
    /// once applied, or that a result was copied. Not a card, because it isn't
    /// about a result.
    /// </summary>
    [ObservableProperty]
    public partial string? CopilotNotice { get; private set; }



    /// <summary>
    /// Only one Copilot action runs at a time for the conversation.
    /// </summary>
    public bool CanUseCopilot => OffersCopilot && !IsCopilotOffForConversation && RunningCopilotAction is null;

    /// <summary>Each action has its own switch for the conversation; the shared one is in <see cref="CanUseCopilot"/>.</summary>
    public bool CanSuggestReply => CanRun(CopilotAction.Suggest);
    public bool CanSummarize => CanRun(CopilotAction.Summarize);
    public bool CanAnalyzeSentiment => CanRun(CopilotAction.Sentiment);

    /// <summary>
    /// Why "Improve tone" can't run for this draft, when that is the reason — empty while
    /// it can, so neither the button nor the card rendering it reads as disabled.
    /// </summary>
    public string? ImproveHintText => OffersCopilot && IsDraftTooLongToImprove
        ? L.CopilotImproveTooLong
        : null;

    public bool HasImproveHint => ImproveHintText is not null;

    /// <summary>The server caps a prompt at 5,000 characters; a longer draft would only come back as a validation error.</summary>
    private bool IsDraftTooLongToImprove => DraftText.Trim().Length > BelvoLorApi.MaxImproveDraftLength;

    private bool CanRun(CopilotAction action) => CanUseCopilot && !_deniedCopilotActions.Contains(action);

    /// <summary>There is something to show for this conversation.</summary>
    public bool HasCopilotCards => CopilotCards.Count > 0;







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


    /// <summary>
    /// Applies the selection, clamped against whatever the list currently holds.
    /// </summary>
    private void SelectSuggestion(int index)
    {
        // With nothing listed the previous selection index is left untouched.
        if (Suggestions.Count == 0)
        {
            return;
        }

        // An index past either end lands on the nearest item: 7 with three suggestions selects 2,
        // and -1 selects 0.
        _selectedSuggestion = Math.Clamp(index, 0, Suggestions.Count - 1);
        for (var i = 0; i < Suggestions.Count; i++)
        {
            Suggestions[i].IsSelected = i == _selectedSuggestion;
        }
    }

    /// <summary>The text after the slash, or null when the draft is not in slash mode.</summary>
    private static string? SlashQuery(string draft)
    {
        // Slash mode needs the slash as the very first character and a single line. Once the draft
        // gains a newline it is ordinary text.
        if (draft.Length == 0 || draft[0] != '/' || draft.Contains('\n'))
        {
            return null;
        }

        // `"/ thanks "` gives `"thanks"`, and a lone `"/"` gives an empty query.
        return draft[1..].Trim();
    }

    /// <summary>
    /// Asks the shell to look at this contact in the full Contacts area — which is where
    /// editing, timeline and attachments are.
    /// </summary>
    public event EventHandler<Contact>? ContactAreaRequested;

    /// <summary>
    /// The visitor the contact card is about, present or absent. The nil id is not a
    /// visitor to look up.
    /// </summary>
    private string? CardVisitorId
    {
        get
        {
            var id = Conversation is { } conversation ? ConversationText.VisitorId(conversation) : null;
            // The nil GUID counts as no visitor, so the card and its lookup are never offered for
            // it.
            return id is null or "00000000-0000-0000-0000-000000000000" ? null : id;
        }
    }

    // `!HasContact` needs the lookup to have run: without it, every conversation would
    // announce "no contact yet" for the instant before the request comes back — and the card
    // is not loaded for a conversation nobody has opened.
    public bool HasNoContact => _contactLoadedAt is not null &&
                                VisitorContact is null &&
                                ContactError is null &&
                                !IsContactLoading;

    /// <summary>
    /// The create offer depends on the error, so it is re-announced with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasContactError), nameof(HasNoContact), nameof(OffersCreateContact))]
    public partial string? ContactError { get; private set; }

    [RelayCommand]
    private async Task LoadContactCardAsync()
    {
        var visitorId = CardVisitorId;
        if (visitorId is null)
        {
            return;
        }

        // Loaded and still reasonably fresh: opening the same conversation again is no reason
        // to ask the server the same question.
        if (IsContactLoading || (_contactLoadedAt is { } loadedAt && _context.Time.GetUtcNow() - loadedAt < ContactCardMaxAge && ContactError is null))
        {
            return;
        }

        // The last known state stays up while the app is paused and nothing has gone wrong.
        if (_contactLoadedAt is not null && ContactError is null && _context.IsPaused)
        {
            return;
        }

        // Each load takes a new generation. A response or failure that comes back after a later
        // load has started is dropped, so the card never shows an older answer over a newer one.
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

            // A soft-deleted contact is treated exactly like none, so the card offers creation
            // again.
            VisitorContact = contact is null or { DeletedAt: not null } ? null : new ContactDetails(contact);
            // The time is stamped even when no contact was found. That stamp is what lets
            // `HasNoContact`, and with it the create offer, become true.
            _contactLoadedAt = _context.Time.GetUtcNow();
        }
        catch (Exception exception)
        {
            if (generation != _contactGeneration)
            {
                return;
            }

            _context.Observe(exception);
            // `_contactLoadedAt` is left as it was. Because `ContactError` is now set, the
            // freshness check no longer applies and the next open retries.
            ContactError = ApiErrorText.Describe(exception).Message;
        }
        finally
        {
            // Only the latest load clears the busy flag. A stale one finishing first must not hide
            // the spinner of the request still running.
            if (generation == _contactGeneration)
            {
                IsContactLoading = false;
                // `_contactLoadedAt` raises no change notification of its own, so `HasNoContact`
                // is announced here once the flag is down.
                OnPropertyChanged(nameof(HasNoContact));
            }
        }
    }

    /// <summary>Raised after a contact has been created for this conversation's visitor.</summary>
    public event EventHandler? ContactCreated;

    /// <summary>
    /// Which Copilot action, if any, is in flight on this conversation — the actions share
    /// one busy state.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopilotSuggestCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopilotSummarizeCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopilotSentimentCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopilotImproveCommand))]
    [NotifyPropertyChangedFor(nameof(IsCopilotThinking))]
    public partial CopilotAction? RunningCopilotAction { get; private set; }

    public bool IsCopilotThinking => RunningCopilotAction is not null;

    /// <summary>The copilot's switch for this conversation alone; off leaves it on elsewhere.</summary>
    [ObservableProperty]
    public partial bool IsCopilotOffForConversation { get; set; }

    partial void OnIsCopilotOffForConversationChanged(bool value) => NotifyCopilotStates();

    /// <summary>
    /// The feedback delivery last started; the caller does not wait for it.
    /// </summary>
    internal Task? PendingCopilotFeedback { get; private set; }

    /// <summary>
    /// Whether to offer Copilot for this conversation at all: the operator can write, the
    /// conversation is open and Copilot is enabled.
    /// </summary>
    public bool OffersCopilot => CanWrite && !IsClosed && !_context.CopilotDisabled;

    /// <summary>
    /// Improve also needs a non-blank draft of at most 5000 characters after trimming.
    /// </summary>
    public bool CanImproveDraft => CanRun(CopilotAction.Improve) &&
                                   !string.IsNullOrWhiteSpace(DraftText) &&
                                   !IsDraftTooLongToImprove;

    /// <summary>
    /// Why Copilot is off, or null when it is not.
    /// </summary>
    public string? CopilotBlockedText
    {
        get
        {
            // A per-conversation switch-off is explained before any plan or AI-configuration
            // block.
            if (IsCopilotOffForConversation)
            {
                return L.CopilotOffForConversation;
            }

            if (_context.CopilotDisabled)
            {
                return _context.IsCopilotLockedForMissingAi
                    ? L.CopilotBlockedAiNotConfigured
                    : L.CopilotBlockedByPlan;
            }

            return null;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSuggestReply))]
    private Task CopilotSuggestAsync() => RunCopilotAsync(
        CopilotAction.Suggest,
        L.CopilotSuggestionTitle,
        async () =>
        {
            var suggestion = await _context.Api.SuggestReplyAsync(Id);
            // No suggestion from the server means no text, so no card is produced.
            return suggestion is null ? (null, null, Array.Empty<KnowledgeSource>())
                                      : (suggestion.Text, suggestion.Id, suggestion.Sources);
        });

    [RelayCommand(CanExecute = nameof(CanSummarize))]
    private Task CopilotSummarizeAsync() => RunCopilotAsync(
        CopilotAction.Summarize,
        L.CopilotSummaryTitle,
        async () => (await _context.Api.SummarizeConversationAsync(Id))?.Text);

    [RelayCommand(CanExecute = nameof(CanAnalyzeSentiment))]
    private Task CopilotSentimentAsync() => RunCopilotAsync(
        CopilotAction.Sentiment,
        L.CopilotSentimentTitle,
        async () =>
        {
            // Sentiment is a classification, not text the server shows — the label is
            // localized here
            var reading = await _context.Api.AnalyzeSentimentAsync(Id);
            return reading is null ? null : L.SentimentLabel(reading.Label);
        });

    [RelayCommand(CanExecute = nameof(CanImproveDraft))]
    private Task CopilotImproveAsync(string? tone)
    {
        // The text that was validated is the text that is sent.
        var draft = DraftText.Trim();
        // The length is checked again on the same trimmed text that is sent, in case the command
        // runs with a stale `CanExecute`.
        if (draft.Length > BelvoLorApi.MaxImproveDraftLength)
        {
            return Task.CompletedTask;
        }

        // Only a tone from the known catalogue is sent.
        var knownTone = CopilotTones.IsKnown(tone) ? tone : null;
        return RunCopilotAsync(
            CopilotAction.Improve,
            L.CopilotImprovedTitleFor(knownTone),
            async () => (await _context.Api.ImproveDraftAsync(draft, knownTone))?.Text);
    }

    [RelayCommand]
    private void ApplyCopilot(CopilotCardViewModel card)
    {
        // A card that cannot be applied, or a composer that cannot take text, makes this a silent
        // no-op.
        if (!card.CanApply || !CanCompose)
        {
            return;
        }

        // Suggestions belong to reply mode — a draft quietly created out of nothing would be
        // more confusing than a refused button
        if (!IsReplyMode)
        {
            CopilotNotice = L.CopilotOnlyInReply;
            return;
        }

        // An improved draft replaces the text, anything else is appended — nothing is sent
        // on the operator's behalf
        var draft = DraftText;
        // Appending adds a single space unless the draft already ends in whitespace. `"Hi"` plus
        // `"Thanks"` gives `"Hi Thanks"`, while `"Hi\n"` gives `"Hi\nThanks"`.
        var text = draft.Length == 0 || card.Kind == CopilotAction.Improve
            ? card.Text
            : draft + (char.IsWhiteSpace(draft[^1]) ? string.Empty : " ") + card.Text;

        // Truncating an applied suggestion must say so.
        CopilotNotice = text.Length > BelvoLorApi.MaxMessageLength ? L.CopilotTrimmed : null;
        // The draft is capped at 10000 characters, the same limit the notice above tests.
        DraftText = text.Length > BelvoLorApi.MaxMessageLength ? text[..BelvoLorApi.MaxMessageLength] : text;

        ComposerFocusRequested?.Invoke(this, EventArgs.Empty);

        if (card.SuggestionId is { } id)
        {
            // The feedback carries the card's text, not the merged or truncated draft.
            _copilotFeedback.Applied(id, card.Text);
        }
    }

    [RelayCommand]
    private void DismissCopilot(CopilotCardViewModel card)
    {
        // Closing a card is an outcome too, reported once per suggestion
        if (card.SuggestionId is { } id && _copilotFeedback.TryDismiss(id))
        {
            // `TryDismiss` succeeds only the first time for an id, so closing a repeated card
            // sends no second outcome.
            SendCopilotFeedback([new CopilotFeedbackItem(id, CopilotFeedback.Dismissed, null)]);
        }

        CopilotCards.Remove(card);
        OnPropertyChanged(nameof(HasCopilotCards));
        CopilotNotice = null;
    }

    /// <summary>
    /// Best-effort delivery of outcomes, skipped while paused, read-only or with Copilot off.
    /// </summary>
    private void SendCopilotFeedback(IReadOnlyList<CopilotFeedbackItem> items)
    {
        // Nothing is sent once the view model's lifetime is cancelled, nor in any state where the
        // server would not want the outcome.
        if (items.Count == 0 || _lifetime.IsCancellationRequested || _context.IsPaused || _context.IsReadOnly || _context.CopilotDisabled)
        {
            return;
        }

        // Only the latest delivery is kept. One still running is replaced here, not cancelled.
        PendingCopilotFeedback = SendCopilotFeedbackAsync(items, _lifetime.Token);
    }

    private Task RunCopilotAsync(CopilotAction action, string title, Func<Task<string?>> call) =>
        RunCopilotAsync(
            action,
            title,
            async () => await call() is { } text ? (text, null, []) : (null, null, Array.Empty<KnowledgeSource>()));
}
