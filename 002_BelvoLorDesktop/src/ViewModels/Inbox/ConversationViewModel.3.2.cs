using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Client.Localization;
using BelvoLor.Client.Signal;
using BelvoLor.Desktop.Controls;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>
/// One conversation: its messages, metadata editing, the reply/note
/// composer and file transfer.
/// </summary>
public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{
    /// <summary>
    /// Guards _headerReload so concurrent header reloads are chained or shared instead of racing.
    /// </summary>
    private readonly object _headerGate = new();
    private Task _headerReload = Task.CompletedTask;

    // Canned responses - the templates offered from the composer.
    public ObservableCollection<CannedResponseItemViewModel> CannedItems { get; } = new();

    public ObservableCollection<CannedResponseItemViewModel> Suggestions { get; } = new();

    /// <summary>
    /// -1 means no suggestion is highlighted; otherwise an index into Suggestions.
    /// </summary>
    private int _selectedSuggestion = -1;

    public ObservableCollection<MessageItemViewModel> Messages { get; } = new();

    // Presence of the conversation's visitor. "offline" until told otherwise.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VisitorPresenceText), nameof(HeaderDetails))]
    public partial string VisitorPresence { get; private set; } = "offline";

    public string VisitorPresenceText => ChatFormatting.VisitorPresenceLabel(VisitorPresence);

    public IReadOnlyList<DictationLanguageOption> DictationLanguages { get; private set; } = Array.Empty<DictationLanguageOption>();

    // Knowledge base hits shown inside the Knowledge Base pane in the composer.
    public ObservableCollection<KnowledgeHitViewModel> KnowledgeArticles { get; } = new();

    public ObservableCollection<KnowledgeHitViewModel> KnowledgeSnippets { get; } = new();

    private readonly HashSet<CopilotAction> _deniedCopilotActions = new();
    private readonly CopilotFeedbackTracker _copilotFeedback = new();

    private readonly CancellationTokenSource _lifetime = new();

    // AI-Copilot suggestions for this conversation.
    public ObservableCollection<CopilotCardViewModel> CopilotCards { get; } = new();

    private readonly Dictionary<string, System.Collections.Generic.List<MessageReaction>> _reactions = new();
    /// <summary>
    /// Keyed by message and emoji so the same reaction cannot be sent twice while a request is
    /// still pending.
    /// </summary>
    private readonly HashSet<(string MessageId, string Emoji)> _reactionsInFlight = new();

    private readonly HashSet<string> _readByVisitor = new();

    public ObservableCollection<BelvoLor.Desktop.ViewModels.TeamChat.TeamShareChannelViewModel> TeamShareChannels { get; } = new();

    public ObservableCollection<TeamMemberItemViewModel> TeamMembers { get; } = new();

    public ObservableCollection<DepartmentItemViewModel> Departments { get; } = new();

    private readonly Dictionary<string, TranslationState> _translations = new();
    /// <summary>
    /// MinValue means "translate now" is not throttled until a block time is set.
    /// </summary>
    private DateTimeOffset _translateNowBlockedUntil = DateTimeOffset.MinValue;

    public ConversationViewModel(string conversationId, ShellContext context, Action<string> notifyTyping)
    {
        Id = conversationId;
        _context = context;
        _notifyTyping = notifyTyping;
        PriorityOptions = Priorities.All.Select(p => new PriorityOption(p, L.Priority(p))).ToList();
        // The queue gets callbacks into this view model to deliver a finished file message and to
        // reload and locate it afterwards.
        Uploads = new UploadQueue(context, conversationId, DeliverFileMessage, ReloadAndFindFileAsync);
        // Subscribes to a context that may outlive this view model; Dispose is where the handler
        // is expected to be detached.
        context.CapabilitiesChanged += OnCapabilitiesChanged;
    }

    public event EventHandler<Conversation>? ConversationChanged;

    public event EventHandler? MarkedRead;

    public string Id { get; }

    public IReadOnlyList<PriorityOption> PriorityOptions { get; }

    public UploadQueue Uploads { get; }

    public Conversation? Conversation { get; private set; }

    public string Title => Conversation is { } conversation ? ConversationText.VisitorName(conversation) : string.Empty;

    public string Initials => ChatFormatting.Initials(Title);

    public string Subject => Conversation?.Subject ?? string.Empty;

    public bool HasSubject => Subject.Length > 0;

    /// <summary>
    /// Empty parts are skipped, so no dangling " · " separators appear, e.g. "online · Billing"
    /// when there is no assignment and AI state is empty because the chat is closed.
    /// </summary>
    public string HeaderDetails =>
        string.Join(" · ", new[] { VisitorPresenceText, Subject, AssignmentText, AiStateText }.Where(t => t.Length > 0));

    public string PriorityValue => Conversation?.Priority ?? string.Empty;

    public string PriorityText => L.Priority(PriorityValue);

    public bool IsHighPriority => PriorityValue is "high" or "urgent";

    public bool IsUrgent => PriorityValue == "urgent";

    public string PriorityMenuText => L.PriorityMenu(SelectedPriority?.Label ?? PriorityText);

    public string Status => Conversation?.Status ?? string.Empty;

    public string StatusText => L.Status(Status);

    public string AssignmentText => Conversation is { } conversation ? ConversationText.Assignment(conversation, _context.Me) : string.Empty;

    public bool HasAssignment => AssignmentText.Length > 0;

    public bool IsClosed => Status == "closed";

    public bool IsHandoff => Status == "handoff";

    public bool IsOpenStatus => Status == "open";

    public bool IsAssignedStatus => Status == "assigned";

    public bool IsPendingStatus => Status == "pending";

    /// <summary>
    /// AI counts as active only while it was never disabled and the chat is not closed; a closed
    /// chat shows no AI state at all.
    /// </summary>
    public bool IsAiActive => Conversation is { AiDisabledAt: null } && !IsClosed;

    public string AiStateText => IsClosed ? string.Empty : IsAiActive ? L.AiActive : L.AiPaused;

    // Stored values stay lower-case API constants; labels are localized.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PriorityMenuText))]
    public partial PriorityOption? SelectedPriority { get; set; }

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

    private bool CanWrite => Conversation is not null && !_context.IsReadOnly;

    /// <summary>
    /// Take-over replaces assign-to-me: it is offered for a handoff, or an open chat the AI is
    /// still answering, and OffersAssignToMe excludes it.
    /// </summary>
    public bool OffersTakeOver => CanWrite && (IsHandoff || (IsOpenStatus && IsAiActive));

    /// <summary>
    /// Hidden when the current user already holds the assignment.
    /// </summary>
    public bool OffersAssignToMe => CanWrite && !OffersTakeOver && !IsClosed && !_context.Me.Is(Conversation?.AssignedUserId);

    public bool OffersClose => CanWrite && !IsClosed;

    public bool OffersReopen => CanWrite && IsClosed;

    public bool CanTakeOver => OffersTakeOver && !IsBusy;

    public bool CanAssignToMe => OffersAssignToMe && !IsBusy;

    public bool CanResumeAi => OffersResumeAi && !IsBusy;

    public bool CanClose => OffersClose && !IsBusy;

    public bool CanReopen => OffersReopen && !IsBusy;

    public bool CanChangePriority => CanWrite;

    public bool IsReadOnly => _context.IsReadOnly;

    public string ReadOnlyText => _context.IsTenantReadOnly ? L.ErrorTenantReadOnly : L.ReadOnlySeat;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNoteMode), nameof(IsReplyMode), nameof(ComposerPlaceholder), nameof(SendToolTip), nameof(SendText), nameof(ShowNoteOnlyHint), nameof(ShowAiActiveHint), nameof(ShowClosedHint), nameof(CanCompose), nameof(CanAttach), nameof(AttachToolTip), nameof(CanInsertKnowledge), nameof(CanInsertCopilotSource))]
    [NotifyCanExecuteChangedFor(nameof(SendCommand), nameof(AttachCommand))]
    public partial ComposerMode Mode { get; set; } = ComposerMode.Reply;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand), nameof(CopilotImproveCommand))]
    [NotifyPropertyChangedFor(nameof(ShowAiActiveHint), nameof(CanImproveDraft), nameof(ImproveHintText), nameof(HasImproveHint))]
    public partial string DraftText { get; set; } = string.Empty;

    public bool IsNoteMode => Mode == ComposerMode.Note;

    public bool IsReplyMode => Mode == ComposerMode.Reply;

    public string ComposerPlaceholder => IsNoteMode ? L.NotePlaceholder : L.ReplyPlaceholder(Title);

    /// <summary>
    /// Runs one Copilot request and turns its result into a card or a notice. Nothing is sent while
    /// Copilot is unusable or the context is paused. The running action is set before the call and
    /// always cleared in finally, so the per-action states and commands are re-notified on every
    /// exit path.
    /// </summary>
    private async Task RunCopilotAsync(CopilotAction action, string title, Func<Task<(string?, string?, IReadOnlyList<KnowledgeSource>?)>> call)
    {
        if (!CanUseCopilot || _context.IsPaused)
        {
            return;
        }

        RunningCopilotAction = action;
        CopilotNotice = null;
        NotifyCopilotStates();
        try
        {
            // An empty or null text with no exception counts as "no result" and only sets a
            // notice; suggestionId and sources are ignored then.
            var (text, suggestionId, sources) = await call();
            if (!string.IsNullOrEmpty(text))
            {
                Show(action, title, text, suggestionId, sources);
                return;
            }

            CopilotNotice = L.CopilotNoResult;
        }
        catch (ApiException ex) when (ApiErrorCodes.IsPlanRestriction(ex.Code))
        {
            // Plan restrictions and a missing AI configuration both lock Copilot for the whole
            // context, differing only in the flag passed, while permission or seat errors below
            // block just this one action for this conversation.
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
            // Denied actions are remembered per conversation for its lifetime; nothing shown here
            // removes them again.
            _deniedCopilotActions.Add(action);
            _context.Report(ex);
        }
        catch (Exception ex)
        {
            _context.Report(ex);
        }
        finally
        {
            RunningCopilotAction = null;
            NotifyCopilotStates();
        }
    }

    /// <summary>
    /// Adds a suggestion card at the top. A card with a known suggestionId is never duplicated, so
    /// repeated results for the same suggestion leave the list order and count unchanged.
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
                    // The card is replaced in place rather than mutated, so the collection raises
                    // a replace notification and the view rebuilds that one card; its kind, title,
                    // text and creation time are kept from the first arrival.
                    CopilotCards[CopilotCards.IndexOf(existing)] =
                        new CopilotCardViewModel(existing.Kind, existing.Title, existing.Text, existing.CreatedAt, suggestionId, sources);
                }

                // Returning here skips the HasCopilotCards notification, which is fine because the
                // card count did not change.
                return;
            }
        }

        // Newest first; the timestamp comes from the context clock, not the server.
        CopilotCards.Insert(0, new CopilotCardViewModel(action, title, text, _context.Time.GetUtcNow(), suggestionId, sources));
        // Keeps at most six cards by dropping the oldest from the end, e.g. a seventh insert
        // removes the card at index 6.
        while (CopilotCards.Count > 6)
        {
            CopilotCards.RemoveAt(CopilotCards.Count - 1);
        }

        OnPropertyChanged(nameof(HasCopilotCards));
    }

    /// <summary>
    /// Raised together because every one of these states depends on RunningCopilotAction, the lock
    /// state or the denied set; call after any of those changes so buttons and hints stay in step.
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
}
