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

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>Haupt-Transcript, Kopfzeile, Aktionen sowie Antwort-/Notiz-Compose eines
/// Chats.</summary>
public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{
    private readonly CancellationTokenSource _lifetime = new();
    public ObservableCollection<CannedResponseItemViewModel> Suggestions { get; } = new();
    /// <summary>Im Composer als Antwortkonserve eingesetzte Text-/Bausteinvorlagen.</summary>
    public ObservableCollection<CannedResponseItemViewModel> CannedItems { get; } = new();
    /// <summary>Momentan ausgewählter Tastatureintrag im Antwortvorschlag-Dropdown.</summary>
    private int _selectedSuggestion = -1;

    /// <summary>Kommandos, die in diesem Gespräch an der Berechtigung gescheitert sind.</summary>
    private readonly HashSet<CopilotAction> _deniedCopilotActions = new();
    private readonly CopilotFeedbackTracker _copilotFeedback = new();

    public ObservableCollection<CopilotCardViewModel> CopilotCards { get; } = new();

    /// <summary>Führt einen Copilot-Aufruf aus und zeigt sein Ergebnis als Karte.</summary>
    private async Task RunCopilotAsync(CopilotAction action, string title,
        Func<Task<(string? Text, string? SuggestionId, IReadOnlyList<KnowledgeSource>? Sources)>> call)
    {
        // Does nothing when the copilot is unavailable or the context is paused, so no card
        // appears and the current notice stays.
        if (!CanUseCopilot || _context.IsPaused)
            return;

        // The running action is set and the notice cleared before the await, and
        // NotifyCopilotStates runs after that, so bound Can* properties and commands see the busy
        // state during the call.
        RunningCopilotAction = action;
        CopilotNotice = null;
        NotifyCopilotStates();
        try
        {
            var (text, suggestionId, sources) = await call();
            if (!string.IsNullOrEmpty(text))
            {
                Show(action, title, text, suggestionId, sources);
                return;
            }
            // A null or empty text counts as no result and only sets the notice.
            CopilotNotice = L.CopilotNoResult;
        }
        catch (ApiException ex) when (ApiErrorCodes.IsPlanRestriction(ex.Code))
        {
            // Plan restrictions and missing AI configuration lock the copilot for the whole
            // context; the two cases differ only in the flag passed to LockCopilot.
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
            // A permission denial is remembered only for this action in this conversation, so the
            // other copilot actions stay offered.
            _deniedCopilotActions.Add(action);
            _context.Report(ex);
        }
        catch (Exception ex)
        {
            // Any other failure is only reported and locks nothing.
            _context.Report(ex);
        }
        finally
        {
            // Runs on every path, including the early return after Show, so the running action
            // never stays set.
            RunningCopilotAction = null;
            NotifyCopilotStates();
        }
    }

    /// <summary>Legt eine neue Karte oben an; ein bereits gezeigter Vorschlag wird höchstens
    /// um seine Quellen ergänzt.</summary>
    private void Show(CopilotAction action, string title, string text, string? suggestionId = null,
        IReadOnlyList<KnowledgeSource>? sources = null)
    {
        if (suggestionId is not null)
        {
            // Cards are matched by SuggestionId, so a repeated suggestion keeps its original card,
            // position and CreatedAt.
            var existing = CopilotCards.FirstOrDefault(card => card.SuggestionId == suggestionId);
            if (existing is not null)
            {
                // Sources are added only once: if the card already has sources, or the new list is
                // null or empty, nothing changes.
                if (!existing.HasSources && sources is { Count: > 0 })
                {
                    // The card is replaced by a new instance at the same index, which the
                    // collection reports as a replace rather than a move.
                    CopilotCards[CopilotCards.IndexOf(existing)] = new CopilotCardViewModel(
                        existing.Kind, existing.Title, existing.Text, existing.CreatedAt, suggestionId, sources);
                }
                return;
            }
        }

        // Newest cards go to index 0; the list keeps at most 6, so inserting a seventh drops the
        // oldest one at the end.
        CopilotCards.Insert(0, new CopilotCardViewModel(action, title, text, _context.Time.GetUtcNow(), suggestionId, sources));
        while (CopilotCards.Count > 6)
            CopilotCards.RemoveAt(CopilotCards.Count - 1);
        // Only this path can change the count, so the replace path does not raise this.
        OnPropertyChanged(nameof(HasCopilotCards));
    }

    /// <summary>
    /// Keeps every derived copilot property and the four copilot commands in step after the running
    /// action or lock state changes.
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

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VisitorPresenceText), nameof(HeaderDetails))]
    public partial string VisitorPresence { get; private set; } = "offline";

    public string VisitorPresenceText => ChatFormatting.VisitorPresenceLabel(VisitorPresence);

    private readonly object _headerGate = new();
    private Task _headerReload = Task.CompletedTask;
    public ObservableCollection<MessageItemViewModel> Messages { get; } = new();
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PriorityMenuText))]
    public partial PriorityOption? SelectedPriority { get; set; }

    public IReadOnlyList<PriorityOption> PriorityOptions { get; }
    public UploadQueue Uploads { get; }
    public Conversation? Conversation { get; private set; }
    public string Title => Conversation is { } conversation ? ConversationText.VisitorName(conversation) : string.Empty;
    public string Initials => ChatFormatting.Initials(Title);
    public string Subject => Conversation?.Subject ?? string.Empty;

    public bool HasSubject => Subject.Length > 0;
    /// <summary>
    /// Empty parts are left out, so with no subject and no assignment the result is presence text,
    /// " · ", then AI state text.
    /// </summary>
    public string HeaderDetails => string.Join(" · ", new[] { VisitorPresenceText, Subject, AssignmentText, AiStateText }
        .Where(text => text.Length > 0));
    private readonly Dictionary<string, TranslationState> _translations = new();

    private DateTimeOffset _translateNowBlockedUntil = DateTimeOffset.MinValue;
    public string PriorityValue => Conversation?.Priority ?? string.Empty;
    public string PriorityText => L.Priority(PriorityValue);
    /// <summary>
    /// Urgent also counts as high priority.
    /// </summary>
    public bool IsHighPriority => PriorityValue is "high" or "urgent";
    public bool IsUrgent => PriorityValue == "urgent";
    /// <summary>
    /// Falls back to the conversation's own priority label while nothing is selected.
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
    /// False while no conversation is loaded, and always false once the chat is closed.
    /// </summary>
    public bool IsAiActive => Conversation is { AiDisabledAt: null } && !IsClosed;
    /// <summary>
    /// Empty when closed, which removes the AI state from the header.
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
    /// Take-over is offered in handoff, or while the chat is open and the AI still answers.
    /// </summary>
    public bool OffersTakeOver => CanWrite && (IsHandoff || (IsOpenStatus && IsAiActive));
    /// <summary>
    /// Assign-to-me is hidden whenever take-over is offered, the chat is closed, or it is already
    /// assigned to the current user.
    /// </summary>
    public bool OffersAssignToMe => CanWrite && !OffersTakeOver && !IsClosed
        && !_context.Me.Is(Conversation?.AssignedUserId);
    public bool OffersClose => CanWrite && !IsClosed;
    public bool OffersReopen => CanWrite && IsClosed;
    /// <summary>
    /// The Offers* values decide which actions are shown; the Can* values additionally block them
    /// while a request is busy.
    /// </summary>
    public bool CanTakeOver => OffersTakeOver && !IsBusy;
    public bool CanAssignToMe => OffersAssignToMe && !IsBusy;
    public bool CanResumeAi => OffersResumeAi && !IsBusy;
    public bool CanClose => OffersClose && !IsBusy;
    public bool CanReopen => OffersReopen && !IsBusy;
    public bool CanChangePriority => CanWrite;
    /// <summary>
    /// Writing needs a loaded conversation and a seat or tenant that is not read-only.
    /// </summary>
    private bool CanWrite => Conversation is not null && !_context.IsReadOnly;
    public bool IsReadOnly => _context.IsReadOnly;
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
    public ObservableCollection<KnowledgeHitViewModel> KnowledgeArticles { get; } = new();
    public ObservableCollection<KnowledgeHitViewModel> KnowledgeSnippets { get; } = new();
    // ---- Reaktionen ----
    private readonly Dictionary<string, List<MessageReaction>> _reactions = new();
    private readonly HashSet<(string MessageId, string Emoji)> _reactionsInFlight = new();
    private readonly HashSet<string> _readByVisitor = new();
    public ObservableCollection<BelvoLor.Desktop.ViewModels.TeamChat.TeamShareChannelViewModel>
        TeamShareChannels { get; } = new();
    public ObservableCollection<DepartmentItemViewModel> Departments { get; } = new();
    public ObservableCollection<TeamMemberItemViewModel> TeamMembers { get; } = new();
    public ConversationViewModel(string conversationId, ShellContext context, Action<string> notifyTyping)
    {
        Id = conversationId;
        _context = context;
        _notifyTyping = notifyTyping;
        PriorityOptions = BelvoLor.Client.Api.Priorities.All
            .Select(priority => new PriorityOption(priority, L.Priority(priority))).ToList();
        Uploads = new UploadQueue(context, conversationId, DeliverFileMessage, ReloadAndFindFileAsync);
        // The context keeps a reference to this view model for as long as this subscription stays.
        context.CapabilitiesChanged += OnCapabilitiesChanged;
    }
    public event EventHandler<Conversation>? ConversationChanged;
    public event EventHandler? MarkedRead;
    public string Id { get; }
}
