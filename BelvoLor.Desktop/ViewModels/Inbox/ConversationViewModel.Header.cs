/*
 * Holds the header, action and composer state of one conversation and runs its Copilot requests.
 * Nearly every header value is computed from the current Conversation and from _context, which
 * supplies the current user, the clock, read-only and pause flags and the Copilot lock.
 * RunCopilotAsync marks an action as running, awaits the supplied call, hands non-empty text to
 * Show and sends API errors to lock, deny or report paths. A finally block then clears the running
 * action and raises the change notifications. Show deduplicates cards by suggestion id, puts the
 * newest card first and trims the list to MaxCopilotCards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.TeamChat;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>Haupt-Transcript, Kopfzeile, Aktionen sowie Antwort-/Notiz-Compose eines
/// Chats.</summary>
public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{
    private readonly CancellationTokenSource _lifetime = new();
    public ObservableCollection<CannedResponseItemViewModel> Suggestions { get; } = new();
    /// <summary>Im Composer als Antwortkonserve eingesetzte Text-/Bausteinvorlagen.</summary>
    public ObservableCollection<CannedResponseItemViewModel> CannedItems { get; } = new();

    /// <summary>Kommandos, die in diesem Gespräch an der Berechtigung gescheitert sind.</summary>
    private readonly HashSet<CopilotAction> _deniedCopilotActions = new();
    private readonly CopilotFeedbackTracker _copilotFeedback = new();


    /// <summary>Führt einen Copilot-Aufruf aus und zeigt sein Ergebnis als Karte.</summary>
    private async Task RunCopilotAsync(CopilotAction action, string title,
        Func<Task<(string? Text, string? SuggestionId, IReadOnlyList<KnowledgeSource>? Sources)>> call)
    {
        // Returns before any state is touched, so there is no running action to reset.
        if (!CanUseCopilot || _context.IsPaused)
            return;

        // The running action is set and announced before the await. The finally block clears it on
        // every path, including thrown exceptions and the early return after Show.
        RunningCopilotAction = action;
        CopilotNotice = null;
        NotifyCopilotStates();
        try
        {
            var (text, suggestionId, sources) = await call();
            // Both null and empty text count as no result and show L.CopilotNoResult instead of a
            // card.
            if (!string.IsNullOrEmpty(text))
            {
                Show(action, title, text, suggestionId, sources);
                return;
            }
            CopilotNotice = L.CopilotNoResult;
        }
        catch (ApiException ex) when (ApiErrorCodes.IsPlanRestriction(ex.Code))
        {
            // Exception filters are checked from top to bottom. A code that is both a plan
            // restriction and a permission error therefore locks Copilot instead of only denying
            // this one action.
            _context.LockCopilot(false);
            _context.Report(ex);
        }
        catch (ApiException ex) when (ex.Code == "ERR_AI_NOT_CONFIGURED")
        {
            _context.LockCopilot(true);
            _context.Report(ex);
        }
        catch (ApiException ex) when (ApiErrorCodes.IsPermissionError(ex.Code) || ex.Code == "ERR_LITE_SEAT_RESTRICTED")
        {
            // Only this action is remembered as denied for this conversation, and the other
            // Copilot actions stay usable. Denying the same action again leaves the set unchanged.
            _deniedCopilotActions.Add(action);
            _context.Report(ex);
        }
        catch (Exception ex)
        {
            // Any other failure is only reported; the finally block still resets the running
            // state.
            _context.Report(ex);
        }
        finally
        {
            RunningCopilotAction = null;
            NotifyCopilotStates();
        }
    }


    /// <summary>
    /// The properties raised here are computed and have no change events of their own, so each
    /// state change must raise them and re-query the four commands' CanExecute.
    /// </summary>
    private void NotifyCopilotStates()
    {
        OnPropertyChanged(nameof(OffersCopilot));
        OnPropertyChanged(nameof(IsCopilotOffForConversation));
        OnPropertyChanged(nameof(CanUseCopilot));
        OnPropertyChanged(nameof(CanSuggestReply));
        OnPropertyChanged(nameof(CanSummarize));
        OnPropertyChanged(nameof(CanAnalyzeSentiment));
        OnPropertyChanged(nameof(CanImproveDraft));
        OnPropertyChanged(nameof(CopilotBlockedText));
        OnPropertyChanged(nameof(ImproveHintText));
        OnPropertyChanged(nameof(HasImproveHint));
        CopilotSuggestCommand.NotifyCanExecuteChanged();
        CopilotSummarizeCommand.NotifyCanExecuteChanged();
        CopilotSentimentCommand.NotifyCanExecuteChanged();
        CopilotImproveCommand.NotifyCanExecuteChanged();
    }


    public string VisitorPresenceText => ChatFormatting.VisitorPresenceLabel(VisitorPresence);

    /// <summary>
    /// Starts as a completed task, so it can be awaited before any reload has been started.
    /// </summary>
    private Task _headerReload = Task.CompletedTask;
    public ObservableCollection<MessageItemViewModel> Messages { get; } = new();

    public IReadOnlyList<PriorityOption> PriorityOptions { get; }
    public UploadQueue Uploads { get; }
    public Conversation? Conversation { get; private set; }
    /// <summary>
    /// Without a loaded conversation the title is empty, and so are Initials and the reply
    /// placeholder's name.
    /// </summary>
    public string Title => Conversation is { } conversation ? ConversationText.VisitorName(conversation) : string.Empty;
    public string Initials => ChatFormatting.Initials(Title);
    public string Subject => Conversation?.Subject ?? string.Empty;

    public bool HasSubject => Subject.Length > 0;
    /// <summary>
    /// Empty parts are filtered out before joining, so the separator is never doubled. With no
    /// subject and no assignment, for example, only the presence and AI-state texts remain, joined
    /// by one " · ".
    /// </summary>
    public string HeaderDetails => string.Join(" · ", new[] { VisitorPresenceText, Subject, AssignmentText, AiStateText }
        .Where(text => text.Length > 0));
    private readonly Dictionary<string, TranslationState> _translations = new();

    public string PriorityValue => Conversation?.Priority ?? string.Empty;
    public string PriorityText => L.Priority(PriorityValue);
    /// <summary>
    /// Priorities are compared as lower-case API values. "urgent" counts as both high and urgent,
    /// while "high" counts only as high.
    /// </summary>
    public bool IsHighPriority => PriorityValue is "high" or "urgent";
    public bool IsUrgent => PriorityValue == "urgent";
    /// <summary>
    /// Uses the selected option's label when one is chosen and otherwise the localized label of the
    /// stored priority.
    /// </summary>
    public string PriorityMenuText => L.PriorityMenu(SelectedPriority?.Label ?? PriorityText);
    public string Status => Conversation?.Status ?? string.Empty;
    public string StatusText => L.Status(Status);
    public string AssignmentText => Conversation is { } conversation
        ? ConversationText.Assignment(conversation, _context.Me) : string.Empty;

    public bool HasAssignment => AssignmentText.Length > 0;

    public bool IsClosed => Status == "closed";
    public bool IsHandoff => Status == "handoff";
    public bool IsOpenStatus => Status == "open";
    public bool IsAssignedStatus => Status == "assigned";
    public bool IsPendingStatus => Status == "pending";
    /// <summary>
    /// A closed chat shows no AI state at all. Otherwise the text follows IsAiActive.
    /// </summary>
    public string AiStateText => IsClosed ? string.Empty : IsAiActive ? L.AiActive : L.AiPaused;
    [ObservableProperty]
    public partial bool IsLoading { get; private set; }
    [ObservableProperty]
    public partial string? LoadError { get; private set; }
    [ObservableProperty]
    public partial bool IsBusy { get; private set; }
    [ObservableProperty]
    public partial bool ShowAssignConfirmation { get; private set; }
    [ObservableProperty]
    public partial string AssignConfirmationText { get; private set; } = string.Empty;
    /// <summary>
    /// Assign-to-me is hidden when take-over is offered, when the chat is closed, or when the
    /// current user already holds the assignment.
    /// </summary>
    public bool OffersAssignToMe => CanWrite && !OffersTakeOver && !IsClosed
        && !_context.Me.Is(Conversation?.AssignedUserId);
    public bool OffersClose => CanWrite && !IsClosed;
    public bool OffersReopen => CanWrite && IsClosed;
    /// <summary>
    /// Each Offers* value decides whether an action is shown. The matching Can* value also disables
    /// it while IsBusy is set.
    /// </summary>
    public bool CanTakeOver => OffersTakeOver && !IsBusy;
    public bool CanAssignToMe => OffersAssignToMe && !IsBusy;
    public bool CanResumeAi => OffersResumeAi && !IsBusy;
    public bool CanClose => OffersClose && !IsBusy;
    public bool CanReopen => OffersReopen && !IsBusy;
    public bool CanChangePriority => CanWrite;
    /// <summary>
    /// False while no conversation is loaded or the context is read-only, which hides every write
    /// action above.
    /// </summary>
    private bool CanWrite => Conversation is not null && !_context.IsReadOnly;
    public bool IsReadOnly => _context.IsReadOnly;
    /// <summary>
    /// A tenant-wide read-only state takes precedence over the seat message.
    /// </summary>
    public string ReadOnlyText => _context.IsTenantReadOnly ? L.ErrorTenantReadOnly : L.ReadOnlySeat;
    /// <summary>Was die Eingabezeile gerade tut.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNoteMode))]
    [NotifyPropertyChangedFor(nameof(IsReplyMode))]
    [NotifyPropertyChangedFor(nameof(ComposerPlaceholder))]
    [NotifyPropertyChangedFor(nameof(SendToolTip))]
    [NotifyPropertyChangedFor(nameof(SendText))]
    [NotifyPropertyChangedFor(nameof(ShowNoteOnlyHint))]
    [NotifyPropertyChangedFor(nameof(ShowAiActiveHint))]
    [NotifyPropertyChangedFor(nameof(ShowClosedHint))]
    [NotifyPropertyChangedFor(nameof(CanCompose))]
    [NotifyPropertyChangedFor(nameof(CanAttach))]
    [NotifyPropertyChangedFor(nameof(AttachToolTip))]
    [NotifyPropertyChangedFor(nameof(CanInsertKnowledge))]
    [NotifyPropertyChangedFor(nameof(CanInsertCopilotSource))]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    [NotifyCanExecuteChangedFor(nameof(AttachCommand))]
    public partial ComposerMode Mode { get; set; }
    public bool IsNoteMode => Mode == ComposerMode.Note;
    public bool IsReplyMode => Mode == ComposerMode.Reply;
    /// <summary>
    /// In reply mode the placeholder names the visitor through Title. In note mode it does not.
    /// </summary>
    public string ComposerPlaceholder => IsNoteMode ? L.NotePlaceholder : L.ReplyPlaceholder(Title);
    /// <summary>Entwurf des Operators.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAiActiveHint))]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopilotImproveCommand))]
    [NotifyPropertyChangedFor(nameof(CanImproveDraft))]
    [NotifyPropertyChangedFor(nameof(ImproveHintText))]
    [NotifyPropertyChangedFor(nameof(HasImproveHint))]
    public partial string DraftText { get; set; } = string.Empty;

    public IReadOnlyList<DictationLanguageOption> DictationLanguages { get; private set; }
        = Array.Empty<DictationLanguageOption>();
    public ObservableCollection<KnowledgeHitViewModel> KnowledgeSnippets { get; } = new();
    // ---- Reaktionen ----
    private readonly Dictionary<string, List<MessageReaction>> _reactions = new();
    private readonly HashSet<string> _readByVisitor = new();
    public ObservableCollection<BelvoLor.Desktop.ViewModels.TeamChat.TeamShareChannelViewModel>
        TeamShareChannels { get; } = new();
    public ObservableCollection<DepartmentItemViewModel> Departments { get; } = new();
    public ObservableCollection<TeamMemberItemViewModel> TeamMembers { get; } = new();
    public event EventHandler<Conversation>? ConversationChanged;
    public event EventHandler? MarkedRead;
    public string Id { get; }

    private readonly object _headerGate = new();

    /// <summary>
    /// -1 means that no suggestion is selected.
    /// </summary>
    private int _selectedSuggestion = -1;

    // Presence of the conversation's visitor. "offline" until told otherwise.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VisitorPresenceText), nameof(HeaderDetails))]
    public partial string VisitorPresence { get; private set; } = "offline";

    // Knowledge base hits shown inside the Knowledge Base pane in the composer.
    public ObservableCollection<KnowledgeHitViewModel> KnowledgeArticles { get; } = new();

    // AI-Copilot suggestions for this conversation.
    public ObservableCollection<CopilotCardViewModel> CopilotCards { get; } = new();

    private readonly HashSet<(string MessageId, string Emoji)> _reactionsInFlight = new();

    /// <summary>
    /// MinValue means that translate-now is not blocked.
    /// </summary>
    private DateTimeOffset _translateNowBlockedUntil = DateTimeOffset.MinValue;

    /// <summary>
    /// Priority options are built once from Priorities.All with localized labels, while the stored
    /// values stay the API constants. The CapabilitiesChanged subscription keeps a reference from
    /// the context to this instance until it is removed.
    /// </summary>
    public ConversationViewModel(string conversationId, ShellContext context, Action<string> notifyTyping)
    {
        Id = conversationId;
        _context = context;
        _notifyTyping = notifyTyping;
        PriorityOptions = Priorities.All.Select(p => new PriorityOption(p, L.Priority(p))).ToList();
        Uploads = new UploadQueue(context, conversationId, DeliverFileMessage, ReloadAndFindFileAsync);
        context.CapabilitiesChanged += OnCapabilitiesChanged;
    }

    /// <summary>
    /// The AI counts as active only with a loaded conversation whose AiDisabledAt is null and which
    /// is not closed.
    /// </summary>
    public bool IsAiActive => Conversation is { AiDisabledAt: null } && !IsClosed;

    // Stored values stay lower-case API constants; labels are localized.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PriorityMenuText))]
    public partial PriorityOption? SelectedPriority { get; set; }

    /// <summary>
    /// Take-over is offered for a handoff, or for an open chat that the AI is still handling.
    /// </summary>
    public bool OffersTakeOver => CanWrite && (IsHandoff || (IsOpenStatus && IsAiActive));

    /// <summary>Handing back is offered once a person has taken the chat over from the AI.</summary>
    public bool OffersResumeAi => CanWrite && !IsClosed && !IsAiActive;

    /// <summary>
    /// A card with a null suggestion id is always added as new. A repeated id never adds a second
    /// card.
    /// </summary>
    private void Show(CopilotAction action, string title, string text, string? suggestionId = null, IReadOnlyList<KnowledgeSource>? sources = null)
    {
        if (suggestionId is not null)
        {
            var existing = CopilotCards.FirstOrDefault(c => c.SuggestionId == suggestionId);
            if (existing is not null)
            {
                // The same suggestion again: only fill in sources it was missing.
                if (!existing.HasSources && sources is { Count: > 0 })
                {
                    // The card is replaced rather than changed in place. This keeps its position
                    // and CreatedAt, and the collection raises a replace notification for the new
                    // sources.
                    CopilotCards[CopilotCards.IndexOf(existing)] =
                        new CopilotCardViewModel(existing.Kind, existing.Title, existing.Text, existing.CreatedAt, suggestionId, sources);
                }

                return;
            }
        }

        // New cards go to index 0, and the oldest cards are removed from the end until Count is at
        // most MaxCopilotCards.
        CopilotCards.Insert(0, new CopilotCardViewModel(action, title, text, _context.Time.GetUtcNow(), suggestionId, sources));
        while (CopilotCards.Count > MaxCopilotCards)
        {
            CopilotCards.RemoveAt(CopilotCards.Count - 1);
        }

        // Only raised on this path, because the dedup path never changes the number of cards.
        OnPropertyChanged(nameof(HasCopilotCards));
    }
}
