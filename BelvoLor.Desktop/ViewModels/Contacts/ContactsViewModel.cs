using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvoLor.Client.Api;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Services;

namespace BelvoLor.Desktop.ViewModels.Contacts;

/// <summary>
/// Contacts rail section: the workspace's contacts, searched and sorted on the server, and the
/// contact screen of the one opened.
/// </summary>
public sealed partial class ContactsViewModel : ViewModelBase
{
    private readonly ShellContext _context;
    private readonly Action<string> _openConversation;
    private int _generation;
    private bool _loaded;

    /// <param name="openConversation">Opens a conversation in the inbox (the shell switches there).</param>
    public ContactsViewModel(ShellContext context, Action<string> openConversation)
    {
        _context = context;
        _openConversation = openConversation;
    }

    public ObservableCollection<ContactItemViewModel> Items { get; } = [];

    /// <summary>Every change reloads the list, so the server searches all contacts.</summary>
    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    /// <summary>0 newest first, 1 by score.</summary>
    [ObservableProperty]
    public partial int SortIndex { get; set; }

    partial void OnSearchTextChanged(string value) => _ = LoadAsync();

    partial void OnSortIndexChanged(int value) => _ = LoadAsync();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty), nameof(IsNoMatch))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError), nameof(IsEmpty), nameof(IsNoMatch))]
    public partial string? ErrorText { get; private set; }

    public bool HasError => ErrorText is not null;

    /// <summary>The workspace has no contacts at all.</summary>
    public bool IsEmpty => IsSettled && string.IsNullOrWhiteSpace(SearchText);

    /// <summary>The search found nothing.</summary>
    public bool IsNoMatch => IsSettled && !string.IsNullOrWhiteSpace(SearchText);

    private bool IsSettled => _loaded && !IsLoading && !HasError && Items.Count == 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    public partial ContactViewModel? Selected { get; private set; }

    public bool HasSelection => Selected is not null;

    /// <summary>Section shown: the first time, load the list.</summary>
    public Task OnShownAsync() => _loaded ? Task.CompletedTask : LoadAsync();

    [RelayCommand]
    public async Task LoadAsync()
    {
        var generation = ++_generation;
        IsLoading = true;
        try
        {
            var page = await _context.Api.GetContactsAsync(new ContactQuery { Search = SearchText, SortByScore = SortIndex == 1 });
            // A newer search or sort has started since; its answer wins.
            if (generation != _generation) return;
            Items.Clear();
            foreach (var contact in page.Items)
            {
                Items.Add(new ContactItemViewModel(contact) { IsOpen = contact.Id == Selected?.Id });
            }
            _loaded = true;
            ErrorText = null;
        }
        catch (Exception error)
        {
            if (generation != _generation) return;
            _context.Observe(error);
            ErrorText = ApiErrorText.Describe(error).Message;
        }
        finally
        {
            if (generation == _generation)
            {
                IsLoading = false;
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(IsNoMatch));
            }
        }
    }

    [RelayCommand]
    private Task Open(ContactItemViewModel item) => OpenContactAsync(item.Contact);

    /// <summary>Opens a contact's screen, e.g. from a conversation's contact card, and reads it
    /// fresh together with its conversations.</summary>
    public Task OpenContactAsync(Contact contact)
    {
        foreach (var item in Items)
        {
            item.IsOpen = item.Id == contact.Id;
        }
        Selected = new ContactViewModel(_context, contact, _openConversation, Saved, Deleted);
        return Selected.RefreshAsync();
    }

    /// <summary>Live presence of a visitor: the dot on the contact rows of that visitor.</summary>
    public void OnPresence(VisitorPresenceEvent presence)
    {
        foreach (var item in Items.Where(i => i.Contact.VisitorId == presence.VisitorId))
        {
            item.ApplyPresence(presence.Status);
        }
    }

    /// <summary>A saved contact updates its row; a restored one, no longer in the list, comes
    /// back with a reload.</summary>
    private void Saved(Contact contact)
    {
        if (Items.FirstOrDefault(i => i.Id == contact.Id) is { } item)
            item.Update(contact);
        else
            _ = LoadAsync();
    }

    private void Deleted(string id)
    {
        if (Items.FirstOrDefault(i => i.Id == id) is { } item)
            Items.Remove(item);
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IsNoMatch));
    }
}
