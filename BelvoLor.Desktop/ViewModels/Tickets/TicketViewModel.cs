/*
 * Drives the detail card of one ticket. LoadAsync fetches the detail and then the comments, while
 * AddCommentAsync and ConfirmResolveAsync send a write and reload what it changed. Write access
 * combines ShellContext state (read-only seat, the "tickets" lock) with per-action denial flags
 * taken from the last failure. Resolving takes two steps: Resolve only opens the confirmation and
 * ConfirmResolveAsync performs it. Every failure passes through Deny, which may lock the section
 * for the shell and then reports the error.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Inbox;

namespace BelvoLor.Desktop.ViewModels.Tickets;

/// <summary>
/// Card detail of a ticket: comment history, reply and internal note, and the confirmed
/// resolve action. Every failure is reported to the agent.
/// </summary>
public sealed partial class TicketViewModel : ViewModelBase
{
    /// <summary>
    /// Shared shell state that supplies the API client, the read-only and lock checks, and error
    /// reporting; Lock("tickets") here also changes CanWrite.
    /// </summary>
    private readonly ShellContext _context;
    /// <summary>
    /// Invoked only after the server accepted a resolve; its task is not awaited.
    /// </summary>
    private readonly Func<Task>? _onResolved;
    /// <summary>
    /// Reassigned on each failed comment attempt (true only for permission or seat codes) and not
    /// cleared by a success, so a denial keeps CanComment false until a later non-denial failure.
    /// </summary>
    private bool _commentDenied;
    private bool _resolveDenied;

    public TicketViewModel(
        ShellContext context,
        TicketItemViewModel item,
        Func<Task>? onResolved = null)
    {
        _context = context;
        _onResolved = onResolved;
        Item = item;
        Comments = [];
        CommentText = string.Empty;
        Requester = string.Empty;
    }

    public string Id => Item.Id;

    public TicketItemViewModel Item { get; }

    public ObservableCollection<TicketCommentViewModel> Comments { get; }

    [ObservableProperty]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorText { get; private set; }

    public bool HasError => ErrorText is not null;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SetReplyModeCommand))]
    [NotifyCanExecuteChangedFor(nameof(SetInternalModeCommand))]
    [NotifyPropertyChangedFor(nameof(IsNoteMode))]
    [NotifyPropertyChangedFor(nameof(CommentPlaceholder))]
    private bool _isInternalMode;

    public bool IsNoteMode => IsInternalMode;

    public string CommentPlaceholder => IsInternalMode
        ? L.TicketInternalPlaceholder
        : L.TicketReplyPlaceholder;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddCommentCommand))]
    [NotifyPropertyChangedFor(nameof(CanComment))]
    private string _commentText;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddCommentCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResolveCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty]
    public partial bool ShowResolveConfirmation { get; private set; }

    /// <summary>The incoming request text — the loaded ticket description.</summary>
    public string Description => Item.Ticket.Description ?? string.Empty;

    public bool HasDescription => Description.Length > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRequester))]
    [NotifyPropertyChangedFor(nameof(HeaderDetails))]
    public partial string Requester { get; private set; }

    public bool HasRequester => Requester.Length > 0;

    public string HeaderDetails => HasRequester
        ? L.TicketHeaderDetails(Item.TimeText, Requester)
        : Item.TimeText;

    /// <summary>
    /// Computed from context state that raises no notification into this object; NotifyWriteStates
    /// raises it by hand after each load or action.
    /// </summary>
    public bool CanWrite => !_context.IsReadOnly && !_context.IsLocked("tickets");

    public bool IsReadOnly => _context.IsReadOnly;

    public string ReadOnlyText => _context.IsTenantReadOnly
        ? L.ErrorTenantReadOnly
        : L.ReadOnlySeatTickets;

    public bool CanComment => CanWrite && !_commentDenied
                              && !IsBusy && !string.IsNullOrWhiteSpace(CommentText);

    public bool CanResolve => CanWrite && !_resolveDenied && !IsBusy;

    public bool HasComments => Comments.Count > 0;

    /// <summary>
    /// A null detail skips the header refresh but still loads the comments. Only this method sets
    /// ErrorText; the action methods report failures without it.
    /// </summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorText = null;
        try
        {
            var detail = await _context.Api.GetTicketAsync(Id);
            if (detail is not null)
            {
                Item.Update(detail);
                Requester = detail.RequesterName ?? string.Empty;
                // Description reads through Item, which has no notification of its own here, so
                // the binding is refreshed by hand after Item.Update, before the comments load.
                OnPropertyChanged(nameof(Description));
                OnPropertyChanged(nameof(HasDescription));
            }

            // If the detail request throws, this line is never reached and the previous comment
            // list stays.
            var comments = await _context.Api.GetTicketCommentsAsync(Id);
            Fill(comments);
        }
        catch (Exception exception)
        {
            ErrorText = ApiErrorText.Describe(exception).Message;
            Deny(exception);
        }
        finally
        {
            IsLoading = false;
            // Runs even after a failure, because Deny may just have locked "tickets", which turns
            // CanWrite off.
            NotifyWriteStates();
        }
    }

    [RelayCommand(CanExecute = nameof(CanComment))]
    private async Task AddCommentAsync()
    {
        var text = CommentText.Trim();
        var internalNote = IsInternalMode;
        // The agent may flip back to "Ответ" while the request is in flight: the mode is
        // captured once so the recorded entry cannot diverge from the sent flag.
        if (text.Length is 0 or > BelvoLorApi.MaxMessageLength || !CanWrite)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _context.Api.AddTicketCommentAsync(Id, text, internalNote);
            // Cleared as soon as the post succeeds, so a failing reload after it cannot leave the
            // already-sent text for a second send.
            CommentText = string.Empty;
            var comments = await _context.Api.GetTicketCommentsAsync(Id);
            Fill(comments);
            // The ticket is reloaded so Item fields such as TimeText follow the new comment;
            // HeaderDetails reads them and needs a manual notification.
            var detail = await _context.Api.GetTicketAsync(Id);
            if (detail is not null)
            {
                Item.Update(detail);
                OnPropertyChanged(nameof(HeaderDetails));
            }
        }
        catch (Exception exception)
        {
            _commentDenied = IsActionDenied(exception);
            Deny(exception);
        }
        finally
        {
            IsBusy = false;
            NotifyWriteStates();
        }
    }

    [RelayCommand]
    private void SetReplyMode() => IsInternalMode = false;

    [RelayCommand]
    private void SetInternalMode() => IsInternalMode = true;

    [RelayCommand(CanExecute = nameof(CanResolve))]
    private void Resolve() => ShowResolveConfirmation = true;

    [RelayCommand]
    private void CancelResolve() => ShowResolveConfirmation = false;

    [RelayCommand]
    private async Task ConfirmResolveAsync()
    {
        // The dialog closes first, so it also disappears when the guard below skips the action.
        ShowResolveConfirmation = false;
        // This command has no CanExecute of its own, so writability and overlap with another
        // action are rechecked here.
        if (!CanWrite || IsBusy)
        {
            return;
        }

        IsBusy = true;
        var resolved = false;
        try
        {
            await _context.Api.ResolveTicketAsync(Id);
            // Set right after the server accepts, so a failure in the following detail reload is
            // still reported but the callback runs anyway.
            resolved = true;
            var detail = await _context.Api.GetTicketAsync(Id);
            if (detail is not null)
            {
                Item.Update(detail);
                OnPropertyChanged(nameof(HeaderDetails));
            }
        }
        catch (Exception exception)
        {
            _resolveDenied = IsActionDenied(exception);
            Deny(exception);
        }
        finally
        {
            IsBusy = false;
            NotifyWriteStates();
        }

        // The ticket counts as handled only after the server confirmed it.
        if (resolved)
        {
            _ = _onResolved?.Invoke();
        }
    }

    /// <summary>
    /// Only these two codes count as a denial; any other failure sets the caller's flag back to
    /// false.
    /// </summary>
    private static bool IsActionDenied(Exception exception) => exception is ApiException
    {
        Code: "ERR_RBAC_PERMISSION_DENIED" or "ERR_LITE_SEAT_RESTRICTED"
    };

    private void Deny(Exception exception)
    {
        // Feature or plan refusals lock the whole tickets section in the shared context, not just
        // this card.
        if (exception is ApiException { Code: "ERR_FEATURE_NOT_AVAILABLE" or "ERR_PLAN_LIMIT_REACHED" })
        {
            _context.Lock("tickets");
        }

        _context.Report(exception);
    }

    private void NotifyWriteStates()
    {
        OnPropertyChanged(nameof(CanWrite));
        OnPropertyChanged(nameof(CanComment));
        OnPropertyChanged(nameof(CanResolve));
        // Both commands are refreshed here because their CanExecute depends on context state and
        // denial flags that the generated notifications do not track.
        AddCommentCommand.NotifyCanExecuteChanged();
        ResolveCommand.NotifyCanExecuteChanged();
    }

    private void Fill(IReadOnlyList<TicketComment> comments)
    {
        // Replaces the whole list in server order; HasComments is raised afterwards because the
        // collection changes do not notify it.
        Comments.Clear();
        foreach (var comment in comments)
        {
            Comments.Add(new TicketCommentViewModel(comment));
        }

        OnPropertyChanged(nameof(HasComments));
    }
}
