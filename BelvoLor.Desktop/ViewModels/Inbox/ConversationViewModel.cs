/*
 * Drives the composer's canned-response features: the inline suggestion list that a slash query in
 * the draft opens, and the separate canned-response picker. Each draft change goes through
 * UpdateSuggestions, which uses SlashQuery to close, refill or asynchronously open the list.
 * Opening first loads responses through the shell context, then FillSuggestions filters them. Key
 * handling moves the selection or accepts an item, and InsertCanned writes its content into the
 * draft. A dismissed-draft marker and a version counter are shared across these steps so that a
 * closed list stays closed and a late load is ignored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Contacts;
using BelvoLor.Desktop.ViewModels.TeamChat;
using BelvoLor.Desktop.ViewModels.Visitors;
using Avalonia.Platform.Storage;

namespace BelvoLor.Desktop.ViewModels.Inbox;

public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{
    /// <summary>
    /// Up to 8 suggestions are shown; PageUp and PageDown move the selection by 5.
    /// </summary>
    private const int MaxSuggestions = 8, SuggestionPage = 5;
    /// <summary>
    /// Holds the draft text at the moment the list was closed with the Close key, so the same text
    /// does not reopen it.
    /// </summary>
    private string? _dismissedSlashDraft;
    /// <summary>
    /// Bumped on each asynchronous open so that only the latest load may fill the list.
    /// </summary>
    private int _suggestionVersion;
    private DateTimeOffset? _contactLoadedAt;
    private int _contactGeneration;
    private const int MaxCopilotCards = 6;
    private bool _sendingDraft;
    private readonly ShellContext _context;
    private readonly Action<string> _notifyTyping;
    private Task? _loadTask;
    private Task? _queuedHeaderReload;
    private bool _applyingHeader;
    private int _typingVersion;
    private int _aiVersion;
    private int _dictationGeneration;
    private bool _holdsMicrophone;
    private DateTimeOffset _dictationStartedAt;
    private CancellationTokenSource? _dictationUpload;
    private AudioRecording? _retainedRecording;
    private string? _retainedLanguage;
    private string? _draftBeforeDictation;
    private string? _draftAfterDictation;
    private string? _dictationLanguageCode;
    private int _knowledgeSearchGeneration;
    private int _knowledgePreviewGeneration;
    private int _sourcePreviewGeneration;
    private bool _loadingHistory;
    private bool _reactionsChangedDuringLoad;
    private bool _reloadedForReactions;
    private CancellationTokenSource? _closedUndo;
    private TeamShareChannelViewModel? _shareChannel;
    private TeamMemberItemViewModel? _pendingPerson;
    private DepartmentItemViewModel? _pendingDepartment;
    private bool _departmentsFailed;
    private bool _translationSwitchOff;
    private bool _translateNowOff;
    private DateTimeOffset? _sessionLoadedAt;
    private int _sessionGeneration;

    // How long the transient states of the pane last.
    private static readonly TimeSpan TypingExpiry = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan AiStreamTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan GroupingWindow = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ContactCardMaxAge = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan SessionMaxAge = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan KnowledgeDebounce = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan DictationTick = TimeSpan.FromMilliseconds(250);
    // The last 20 seconds of a dictation count down to BelvoLorApi.MaxDictation.
    private static readonly TimeSpan DictationCountdown = TimeSpan.FromSeconds(100);
    private static readonly TimeSpan TranslateNowBlock = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan TranslateNowReload = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ClosedUndoDuration = TimeSpan.FromSeconds(6);

    [ObservableProperty] public partial string? CannedSearchText { get; set; }
    public bool HasPlaceholders
    {
        get
        {
            // True only when a "}}" follows the first "{{": "Hi {{name}}" finds "{{" at 3 and "}}"
            // at 9, so it is true, while "}} {{" finds no "}}" after index 3, so it is false.
            int start = DraftText!.IndexOf("{{", StringComparison.Ordinal);
            return start >= 0 && DraftText.IndexOf("}}", start + 2, StringComparison.Ordinal) > start;
        }
    }
    public bool HandleSuggestionKey(SuggestionKey key)
    {
        // Returning false leaves the key unhandled by the list while it is closed or empty; any
        // other state consumes the key.
        if (!IsSuggestionListOpen || Suggestions.Count == 0)
        {
            return false;
        }

        switch (key)
        {
            case SuggestionKey.Up:
                SelectSuggestion(_selectedSuggestion - 1);
                break;
            case SuggestionKey.Down:
                SelectSuggestion(_selectedSuggestion + 1);
                break;
            case SuggestionKey.PageUp:
                SelectSuggestion(_selectedSuggestion - SuggestionPage);
                break;
            case SuggestionKey.PageDown:
                SelectSuggestion(_selectedSuggestion + SuggestionPage);
                break;
            case SuggestionKey.Accept:
                // A selection below zero falls back to the first suggestion.
                InsertCanned(Suggestions[Math.Max(0, _selectedSuggestion)]);
                break;
            case SuggestionKey.Close:
                // Remembering the draft keeps UpdateSuggestions from reopening the list until the
                // text changes or the slash query disappears.
                _dismissedSlashDraft = DraftText;
                CloseSuggestions();
                break;
        }

        return true;
    }


    [RelayCommand]
    private void InsertCanned(CannedResponseItemViewModel item)
    {
        if (!CanCompose)
        {
            return;
        }

        string current = DraftText!;
        // A blank draft or a pending slash query is replaced outright. Other text gets the content
        // appended, with a space added only when the draft does not already end in whitespace:
        // "Thanks" becomes "Thanks " plus the content. Because of the blank check, current[^1]
        // always has a character to read.
        DraftText = string.IsNullOrWhiteSpace(current) || SlashQuery(current) is not null
            ? item.Content
            : current + (char.IsWhiteSpace(current[^1]) ? string.Empty : " ") + item.Content;
        CloseSuggestions();
        ComposerFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateSuggestions(string? draft)
    {
        OnPropertyChanged(nameof(HasPlaceholders));
        OnPropertyChanged(nameof(ShowNoteOnlyHint));
        // Leaving slash mode clears the dismissal, so a later slash query can open the list again.
        string? query = SlashQuery(draft!);
        if (query is null)
        {
            _dismissedSlashDraft = null;
        }

        if (query is null || draft == _dismissedSlashDraft || !CanCompose)
        {
            CloseSuggestions();
            return;
        }

        // An open list is refilled synchronously. Only a closed list waits for the responses to
        // load.
        if (IsSuggestionListOpen)
        {
            FillSuggestions(query);
            return;
        }

        _ = OpenSuggestionsAsync();
    }



    [ObservableProperty]
    public partial bool IsCannedLoading { get; private set; }

    [ObservableProperty]
    public partial bool IsCannedEmpty { get; private set; }

    [ObservableProperty]
    public partial bool IsSuggestionListOpen { get; private set; }

    /// <summary>Raised when the view should return focus to the composer.</summary>
    public event EventHandler? ComposerFocusRequested;

    /// <summary>Opens the canned-response picker and loads the current authorized set.</summary>
    [RelayCommand]
    private async Task OpenCannedAsync()
    {
        CannedSearchText = string.Empty;
        IsCannedLoading = true;
        // Fills from what is already held before the fetch, then fills again after it, so the
        // picker is not blank while loading.
        FillCanned();
        try
        {
            await _context.CannedResponses.GetAsync();
        }
        catch (Exception exception)
        {
            _context.Report(exception);
        }
        finally
        {
            // Resetting in finally clears the loading flag even when the fetch fails.
            IsCannedLoading = false;
        }

        FillCanned();
    }

    private async Task OpenSuggestionsAsync()
    {
        var version = ++_suggestionVersion;
        try
        {
            await _context.CannedResponses.GetAsync();
        }
        catch (Exception exception)
        {
            // A failed load is only observed, not reported, and the list stays closed.
            _context.Observe(exception);
            return;
        }

        // The draft may have changed during the await, so every condition is checked again. A
        // newer call also makes this version stale.
        if (version == _suggestionVersion && CanCompose && DraftText != _dismissedSlashDraft &&
            SlashQuery(DraftText) is { } query)
        {
            FillSuggestions(query);
        }
    }

    private void FillSuggestions(string query)
    {
        Suggestions.Clear();
        // At most 8 matches are taken, in the order Ordered gives for the query.
        foreach (var response in Ordered(query).Where(r => Matches(r, query)).Take(MaxSuggestions))
        {
            Suggestions.Add(new CannedResponseItemViewModel(response, false));
        }
        // The list opens only when something matched, and the first item is then selected.
        IsSuggestionListOpen = Suggestions.Count > 0;
        SelectSuggestion(0);
    }
}
