using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels.Visitors;

/// <summary>
/// The open detail card of one live visitor: the current session's pages and facts, and the
/// start-conversation form. A closed card ignores every answer still on its way.
/// </summary>
public sealed partial class VisitorViewModel : ViewModelBase
{
    private readonly ShellContext _context;
    private readonly Action<string> _openConversation;
    private VisitorPermissions _permissions = new();
    private string? _startedConversationId;
    private bool _closed;

    public VisitorViewModel(VisitorItemViewModel item, ShellContext context, Action<string> openConversation)
    {
        Item = item;
        _context = context;
        _openConversation = openConversation;
        StartMessage = string.Empty;
        // The row's presence and entry change with every reload; the form and the conversation
        // link follow them until the card closes.
        item.PropertyChanged += OnItemChanged;
    }

    /// <summary>Raised once a conversation was started with this visitor.</summary>
    public event EventHandler? Started;

    public VisitorItemViewModel Item { get; }

    public string SessionId => Item.SessionId;

    /// <summary>Without tracking consent only anonymous facts are known.</summary>
    public bool HasNoConsent => !Item.Entry.HasConsent;

    [ObservableProperty]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorText { get; private set; }

    public bool HasError => ErrorText is not null;

    /// <summary>The current session, or null before it loaded or when the visitor has none.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDetails))]
    public partial VisitorSessionDetails? Details { get; private set; }

    public bool HasDetails => Details is not null;

    /// <summary>The session dropped out of the live list: the card stays, flagged as left.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanStart), nameof(StartUnavailableText), nameof(HasStartUnavailable))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial bool HasLeft { get; set; }

    [ObservableProperty]
    public partial string StartMessage { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial bool IsStarting { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStartError))]
    public partial string? StartError { get; private set; }

    public bool HasStartError => StartError is not null;

    [ObservableProperty]
    public partial bool IsStartSent { get; private set; }

    /// <summary>Only a known visitor who is still on the website can be written to, and only while
    /// the server has not refused it.</summary>
    public bool CanStart => Item.VisitorId is not null && !HasLeft && Item.Presence != "offline"
                            && !_permissions.StartRefused;

    /// <summary>Why the form is not offered, for a known visitor; null while it is.</summary>
    public string? StartUnavailableText =>
        CanStart || Item.VisitorId is null ? null
        : _permissions.StartRefused ? L.ErrorPermission
        : HasLeft ? L.VisitorLeft
        : L.VisitorStartOffline;

    public bool HasStartUnavailable => StartUnavailableText is not null;

    /// <summary>The visitor's open conversation: the one the list knows, else the one started here.</summary>
    public string? ConversationId => Item.Entry.ActiveConversationId ?? _startedConversationId;

    public bool HasConversation => ConversationId is not null;

    /// <summary>Shares the section's permissions, so a refusal holds for every visitor.</summary>
    public void UsePermissions(VisitorPermissions permissions)
    {
        _permissions = permissions;
        Refresh();
    }

    /// <summary>Loads the visitor's sessions and shows the one this row belongs to.</summary>
    public async Task ActivateAsync()
    {
        if (_closed || Item.VisitorId is not { } visitorId) return;
        IsLoading = true;
        ErrorText = null;
        try
        {
            var sessions = await _context.Api.GetVisitorActivityAsync(visitorId);
            if (_closed) return;
            var session = sessions is null ? null : VisitorSessions.Current(sessions, SessionId);
            Details = session is null ? null : new VisitorSessionDetails(session);
        }
        catch (Exception exception)
        {
            if (_closed) return;
            _context.Observe(exception);
            ErrorText = ApiErrorText.Describe(exception).Message;
        }
        finally
        {
            if (!_closed) IsLoading = false;
        }
    }

    /// <summary>The card was replaced or the section went away.</summary>
    public void Close()
    {
        _closed = true;
        Item.PropertyChanged -= OnItemChanged;
    }

    private bool CanSend() => CanStart && !IsStarting;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task StartAsync()
    {
        var message = StartMessage.Trim();
        IsStartSent = false;
        if (message.Length == 0)
        {
            StartError = L.VisitorMessageRequired;
            return;
        }
        StartError = null;
        IsStarting = true;
        try
        {
            var id = await _context.Api.StartConversationAsync(Item.VisitorId!, message, Item.Entry.WidgetId);
            if (_closed) return;
            _startedConversationId = id;
            StartMessage = string.Empty;
            IsStartSent = true;
            Refresh();
            Started?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            if (_closed) return;
            _context.Observe(exception);
            var code = (exception as ApiException)?.Code;
            // A refusal by role holds for the whole section, so the form closes for every visitor.
            if (ApiErrorCodes.IsPermissionError(code)) _permissions.StartRefused = true;
            StartError = exception switch
            {
                ArgumentException => L.VisitorMessageInvalid,
                _ when code == ApiErrorCodes.ValidationError => L.VisitorMessageInvalid,
                _ when code is ApiErrorCodes.NoWidget or ApiErrorCodes.InvalidWidget => L.VisitorNoWidget,
                _ when code == ApiErrorCodes.NotFound => L.VisitorUnknown,
                _ => ApiErrorText.Describe(exception).Message,
            };
            Refresh();
        }
        finally
        {
            if (!_closed) IsStarting = false;
        }
    }

    [RelayCommand]
    private void OpenConversation()
    {
        if (ConversationId is { } id) _openConversation(id);
    }

    private void OnItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(VisitorItemViewModel.Presence) or nameof(VisitorItemViewModel.Entry))
            Refresh();
    }

    private void Refresh()
    {
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(StartUnavailableText));
        OnPropertyChanged(nameof(HasStartUnavailable));
        OnPropertyChanged(nameof(ConversationId));
        OnPropertyChanged(nameof(HasConversation));
        StartCommand.NotifyCanExecuteChanged();
    }
}
