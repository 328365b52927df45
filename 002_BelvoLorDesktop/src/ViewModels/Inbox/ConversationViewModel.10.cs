using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Protocol;
using BelvoLor.Desktop.Formatting;
using BelvoLor.Desktop.Models;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.TeamChat;
using BelvoLor.Desktop.ViewModels.Translation;

namespace BelvoLor.Desktop.ViewModels.Inbox;

/// <summary>Manages an open thread, including loading, composing, sending, uploads and realtime updates.</summary>
public partial class ConversationViewModel : ViewModelBase, ISuggestionKeyTarget, IDisposable
{
    private const int MaxSuggestions = 8;
    private const int SuggestionPage = 5;
    private string? _dismissedSlashDraft;
    private int _suggestionVersion;

    [ObservableProperty]
    public partial bool IsCannedLoading { get; private set; }

    [ObservableProperty]
    public partial bool IsCannedEmpty { get; private set; }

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

    [ObservableProperty]
    public partial bool IsSuggestionListOpen { get; private set; }

    /// <summary>Raised when the view should return focus to the composer.</summary>
    public event EventHandler? ComposerFocusRequested;

    /// <summary>Returns whether the draft contains a `{{...}}` placeholder.</summary>
    public bool HasPlaceholders => DraftText.IndexOf("{{", StringComparison.Ordinal) is var start and >= 0
        && DraftText.IndexOf("}}", start + 2, StringComparison.Ordinal) > start;

    /// <summary>Lets the view forward list commands without duplicating selection logic or owning the draft.</summary>
    public bool HandleSuggestionKey(SuggestionKey key)
    {
        // Returning false lets the view handle the key normally when no list is showing, so arrows
        // still move the caret.
        if (!IsSuggestionListOpen || Suggestions.Count == 0)
        {
            return false;
        }

        switch (key)
        {
            case SuggestionKey.Up: SelectSuggestion(_selectedSuggestion - 1); break;
            case SuggestionKey.Down: SelectSuggestion(_selectedSuggestion + 1); break;
            case SuggestionKey.PageUp: SelectSuggestion(_selectedSuggestion - SuggestionPage); break;
            case SuggestionKey.PageDown: SelectSuggestion(_selectedSuggestion + SuggestionPage); break;
            // Accept falls back to the first item when nothing is selected, so a negative index
            // never reaches the collection.
            case SuggestionKey.Accept: InsertCanned(Suggestions[Math.Max(0, _selectedSuggestion)]); break;
            // Remembering the exact draft keeps the list shut until the text changes; Escape would
            // otherwise reopen it on the next keystroke.
            case SuggestionKey.Close: _dismissedSlashDraft = DraftText; CloseSuggestions(); break;
        }

        return true;
    }
    /// <summary>Opens the canned-response picker and loads the current authorized set.</summary>
    [RelayCommand]
    private async Task OpenCannedAsync()
    {
        CannedSearchText = string.Empty;
        IsCannedLoading = true;
        // Filling before and after the load shows any already cached set at once, then refreshes
        // it with the fetched one.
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
            IsCannedLoading = false;
        }

        FillCanned();
    }

    /// <summary>Inserts a response only when the conversation currently accepts new messages.</summary>
    [RelayCommand]
    private void InsertCanned(CannedResponseItemViewModel item)
    {
        if (!CanCompose)
        {
            return;
        }

        var draft = DraftText;
        // A draft that is still a slash command is replaced entirely, so the typed query never
        // stays in the message; other text gets the template appended after a single space.
        DraftText = string.IsNullOrWhiteSpace(draft) || SlashQuery(draft) is not null
            ? item.Content
            : draft + (char.IsWhiteSpace(draft[^1]) ? string.Empty : " ") + item.Content;
        CloseSuggestions();
        ComposerFocusRequested?.Invoke(this, EventArgs.Empty);
    }


    private void UpdateSuggestions(string draft)
    {
        OnPropertyChanged(nameof(HasPlaceholders));
        OnPropertyChanged(nameof(ShowNoteOnlyHint));
        var query = SlashQuery(draft);
        // Once the slash query is gone, the dismissal is forgotten, so typing a new slash opens
        // the list again even if the text matches an earlier draft.
        if (query is null)
        {
            _dismissedSlashDraft = null;
        }

        if (query is null || draft == _dismissedSlashDraft || !CanCompose)
        {
            CloseSuggestions();
        }
        else if (IsSuggestionListOpen)
        {
            FillSuggestions(query);
        }
        else
        {
            _ = OpenSuggestionsAsync();
        }
    }


    private async Task OpenSuggestionsAsync()
    {
        // Each open bumps the version so only the latest request fills the list; slower earlier
        // loads are dropped when they finish.
        var version = ++_suggestionVersion;
        try
        {
            await _context.CannedResponses.GetAsync();
        }
        catch (Exception exception)
        {
            // Failures here are only observed, not reported, so a failed background load shows
            // nothing to the agent; the list simply stays closed.
            _context.Observe(exception);
            return;
        }

        // The draft, compose state and dismissal can all change during the await, so every
        // condition is checked again against the current text.
        if (version == _suggestionVersion && CanCompose && DraftText != _dismissedSlashDraft &&
            SlashQuery(DraftText) is { } query)
        {
            FillSuggestions(query);
        }
    }

    private void FillSuggestions(string query)
    {
        Suggestions.Clear();
        foreach (var response in Ordered(query).Where(r => Matches(r, query)).Take(MaxSuggestions))
        {
            Suggestions.Add(new CannedResponseItemViewModel(response, false));
        }
        // An empty match set closes the list instead of showing an empty popup, which also makes
        // HandleSuggestionKey ignore keys.
        IsSuggestionListOpen = Suggestions.Count > 0;
        SelectSuggestion(0);
    }
}
