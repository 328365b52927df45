using System.Collections.ObjectModel;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels.Contacts;

/// <summary>
/// The contact screen: the CRM card of one contact, its edit form, delete with undo and the
/// visitor's conversations. Changes the server confirmed are handed back to the list.
/// </summary>
public sealed partial class ContactViewModel : ViewModelBase
{
    private readonly ShellContext _context;
    private readonly Action<string> _openConversation;
    private readonly Action<Contact>? _saved;
    private readonly Action<string>? _deleted;
    private bool _conversationsLoaded;

    /// <param name="openConversation">Opens a conversation of the contact's visitor in the inbox.</param>
    /// <param name="saved">Gets the contact after a save or a restore.</param>
    /// <param name="deleted">Gets the id of a contact this screen deleted.</param>
    public ContactViewModel(ShellContext context, Contact contact, Action<string> openConversation,
        Action<Contact>? saved = null, Action<string>? deleted = null)
    {
        _context = context;
        _openConversation = openConversation;
        _saved = saved;
        _deleted = deleted;
        Contact = new ContactDetails(contact);
    }

    public string Id => Contact.Contact.Id;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDataCard), nameof(ShowClassificationCard), nameof(ShowNotesCard))]
    [NotifyPropertyChangedFor(nameof(HasVisitor), nameof(CanShowConversations))]
    public partial ContactDetails Contact { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanUndoDelete))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEdit), nameof(CanDelete))]
    public partial bool IsContactGone { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDataCard), nameof(ShowClassificationCard), nameof(ShowNotesCard))]
    public partial bool IsEditing { get; private set; }

    [ObservableProperty]
    public partial ContactEditorViewModel? Editor { get; private set; }

    [ObservableProperty]
    public partial bool IsSaving { get; private set; }

    [ObservableProperty]
    public partial bool IsConfirmingDelete { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEdit), nameof(CanDelete), nameof(CanUndoDelete))]
    public partial bool IsDeleted { get; private set; }

    /// <summary>A lite seat or a read-only workspace sees the contact but changes nothing.</summary>
    public bool CanEdit => !_context.IsReadOnly && !IsContactGone && !IsDeleted;

    public bool CanDelete => CanEdit;

    public bool CanUndoDelete => IsDeleted && !IsBusy;

    /// <summary>The read-only cards give way to the form while it is open.</summary>
    public bool ShowDataCard => !IsEditing && Contact.HasContactData;

    public bool ShowClassificationCard => !IsEditing && Contact.HasClassification;

    public bool ShowNotesCard => !IsEditing && Contact.HasNotes;

    public ObservableCollection<ContactConversationItemViewModel> Conversations { get; } = [];

    /// <summary>Only a contact linked to a visitor has conversations.</summary>
    public bool HasVisitor => Contact.Contact.VisitorId is not null;

    public bool CanShowConversations => HasVisitor;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoConversations))]
    public partial bool IsLoadingConversations { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasConversationsError), nameof(HasNoConversations))]
    public partial string? ConversationsError { get; private set; }

    public bool HasConversationsError => ConversationsError is not null;

    public bool HasNoConversations => _conversationsLoaded && !IsLoadingConversations && !HasConversationsError
                                      && Conversations.Count == 0;

    /// <summary>Reads the contact again, then the visitor's conversations. A contact the server no
    /// longer has is marked gone and keeps what was shown.</summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            if (await _context.Api.GetContactAsync(Id) is { } contact)
            {
                Contact = new ContactDetails(contact);
            }
        }
        catch (ApiException error) when (error.StatusCode == HttpStatusCode.NotFound)
        {
            IsContactGone = true;
        }
        catch (Exception error)
        {
            _context.Report(error);
        }
        finally
        {
            IsBusy = false;
        }
        await LoadConversationsAsync();
    }

    private async Task LoadConversationsAsync()
    {
        if (Contact.Contact.VisitorId is not { } visitorId)
        {
            return;
        }
        IsLoadingConversations = true;
        ConversationsError = null;
        try
        {
            var page = await _context.Api.GetConversationsAsync(new ConversationQuery { VisitorId = visitorId });
            Conversations.Clear();
            foreach (var conversation in page.Items)
            {
                Conversations.Add(new ContactConversationItemViewModel(conversation, _openConversation));
            }
            _conversationsLoaded = true;
        }
        catch (Exception error)
        {
            _context.Observe(error);
            ConversationsError = ApiErrorText.Describe(error).Message;
        }
        finally
        {
            IsLoadingConversations = false;
        }
    }

    [RelayCommand]
    private void Edit()
    {
        if (!CanEdit) return;
        Editor = new ContactEditorViewModel(Contact.Contact);
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        Editor = null;
    }

    /// <summary>Sends what changed. A form with nothing changed just closes; a field the server
    /// refuses is named under the form, and the form stays open.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (Editor is not { } editor || IsSaving) return;
        var changes = editor.Changes();
        if (changes is null)
        {
            if (!editor.HasEmailError) CancelEdit();
            return;
        }
        IsSaving = true;
        try
        {
            if (await _context.Api.UpdateContactAsync(Id, changes) is { } saved)
            {
                Contact = new ContactDetails(saved);
                _saved?.Invoke(saved);
            }
            CancelEdit();
        }
        catch (ApiException error) when (error.Code == "ERR_VALIDATION_ERROR")
        {
            editor.ShowError(error, changes);
        }
        catch (ApiException error) when (error.StatusCode == HttpStatusCode.NotFound)
        {
            IsContactGone = true;
            CancelEdit();
        }
        catch (Exception error)
        {
            _context.Report(error);
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Delete()
    {
        if (CanDelete) IsConfirmingDelete = true;
    }

    [RelayCommand]
    private void CancelDelete() => IsConfirmingDelete = false;

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        IsConfirmingDelete = false;
        if (!CanDelete || IsBusy) return;
        IsBusy = true;
        try
        {
            await _context.Api.DeleteContactAsync(Id);
            CancelEdit();
            IsDeleted = true;
            _deleted?.Invoke(Id);
        }
        catch (ApiException error) when (error.StatusCode == HttpStatusCode.NotFound)
        {
            IsContactGone = true;
        }
        catch (Exception error)
        {
            _context.Report(error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Brings the deleted contact back from the trash.</summary>
    [RelayCommand]
    private async Task UndoDeleteAsync()
    {
        if (!CanUndoDelete) return;
        IsBusy = true;
        try
        {
            if (await _context.Api.RestoreContactAsync(Id) is { } restored)
            {
                Contact = new ContactDetails(restored);
                _saved?.Invoke(restored);
            }
            IsDeleted = false;
        }
        catch (Exception error)
        {
            _context.Report(error);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
