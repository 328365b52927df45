/*
 * Drives the contacts section in a headless Avalonia window. ShowAsync builds an agent test shell
 * and a ContactsViewModel whose open-conversation callback appends ids to a list, then shows
 * ContactsView over it and waits for the first load. Each test changes the view model, waits with
 * View.Until until loading ends, and reads the visible texts through View.Texts. That way each
 * check covers both the state and what the view shows.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Contacts;
using BelvoLor.Desktop.Views;

namespace BelvoLor.Tests;

/// <summary>The contacts section over the demo server, with its views built and shown.</summary>
public class ContactsTests
{
    private static async Task<(TestShell Shell, ContactsViewModel Contacts, Window Window, List<string> Opened)> ShowAsync()
    {
        var shell = await TestShell.AgentAsync();
        var opened = new List<string>();
        // opened.Add is the callback for opening a conversation, so the list records each id
        // handed to the inbox.
        var contacts = new ContactsViewModel(shell.Context, opened.Add);
        var window = View.Show(new ContactsView(), contacts);
        // OnShownAsync runs after the window is shown, so the first load happens with the view
        // already attached.
        await contacts.OnShownAsync();
        return (shell, contacts, window, opened);
    }

    [AvaloniaFact]
    public async Task The_list_searches_and_sorts_on_the_server_and_says_when_nothing_matches()
    {
        var (_, contacts, window, _) = await ShowAsync();
        Assert.Equal(4, contacts.Items.Count);

        // Changing SortIndex starts a reload, and the test waits for it before reading the new
        // order.
        contacts.SortIndex = 1;
        await View.Until(() => !contacts.IsLoading);
        Assert.Equal(["Thomas Brandt", "Martina Keller", "Heike Brandes", "Klaus Meier"], contacts.Items.Select(i => i.DisplayName));
        Assert.Contains("Thomas Brandt", View.Texts(window));

        // Lower-case "keller" still finds the one match, so the search here ignores case.
        contacts.SearchText = "keller";
        await View.Until(() => !contacts.IsLoading);
        Assert.Equal("Martina Keller", Assert.Single(contacts.Items).DisplayName);

        contacts.SearchText = "nobody";
        await View.Until(() => !contacts.IsLoading);
        // The no-match and empty texts are distinct, and a search with no hits must show only the
        // former.
        Assert.Contains(L.ContactsNoMatch, View.Texts(window));
        Assert.DoesNotContain(L.ContactsEmpty, View.Texts(window));
    }

    /// <summary>A conversation's contact card lands here; the visitor's conversations open in the inbox.</summary>
    [AvaloniaFact]
    public async Task A_contact_opens_with_its_card_and_its_visitors_conversations_open_in_the_inbox()
    {
        var (shell, contacts, window, opened) = await ShowAsync();
        // Looks the contact up through the API by its visitor id, as a conversation's contact card
        // would.
        var contact = (await shell.Context.Api.GetContactByVisitorAsync("v-1001"))!;

        await contacts.OpenContactAsync(contact);

        var screen = contacts.Selected!;
        Assert.True(contacts.Items.Single(i => i.Id == contact.Id).IsOpen);
        Assert.Contains("martina.keller@example.com", View.Texts(window));
        Assert.Contains("premium", View.Texts(window));
        // Single with a predicate requires the handoff conversation to appear exactly once among
        // the screen's conversations.
        var conversation = Assert.Single(screen.Conversations, c => c.Id == Demo.Handoff);
        conversation.OpenCommand.Execute(null);
        Assert.Equal([Demo.Handoff], opened);
    }

    [AvaloniaFact]
    public async Task Saving_an_edit_updates_the_row_and_a_refused_email_is_shown_under_its_field()
    {
        var (_, contacts, window, _) = await ShowAsync();
        await contacts.OpenCommand.ExecuteAsync(contacts.Items[0]);
        var screen = contacts.Selected!;

        screen.EditCommand.Execute(null);
        // A single space counts as no email and brings up the required message.
        screen.Editor!.Email = " ";
        await screen.SaveCommand.ExecuteAsync(null);
        Assert.Contains(L.ContactEmailRequired, View.Texts(window));

        // A malformed address is refused, and the editor stays open with the invalid-field
        // message.
        screen.Editor.Email = "not-an-address";
        await screen.SaveCommand.ExecuteAsync(null);
        Assert.True(screen.IsEditing);
        Assert.Contains(L.ContactFieldInvalid, View.Texts(window));

        screen.Editor.Email = "martina@keller.example";
        // The trailing comma in NewTag still yields the tag "vip", which is added after the
        // existing "premium".
        screen.Editor.NewTag = "vip,";
        await screen.SaveCommand.ExecuteAsync(null);
        Assert.False(screen.IsEditing);
        Assert.Equal(["premium", "vip"], screen.Contact.Tags);
        // The list row's subtitle shows the saved email, so the row is updated as well as the
        // screen.
        Assert.Equal("martina@keller.example", contacts.Items[0].Subtitle);
    }

    [AvaloniaFact]
    public async Task Delete_asks_first_and_undo_brings_the_contact_back()
    {
        var (_, contacts, window, _) = await ShowAsync();
        await contacts.OpenCommand.ExecuteAsync(contacts.Items[0]);
        var screen = contacts.Selected!;
        var id = screen.Id;

        // Delete only asks first, and cancelling leaves all four contacts in place.
        screen.DeleteCommand.Execute(null);
        Assert.Contains(L.ContactDeleteQuestion, View.Texts(window));
        screen.CancelDeleteCommand.Execute(null);
        Assert.Equal(4, contacts.Items.Count);

        screen.DeleteCommand.Execute(null);
        // Confirming removes the row and turns editing off.
        await screen.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Contains(L.ContactDeleted, View.Texts(window));
        Assert.DoesNotContain(contacts.Items, i => i.Id == id);
        Assert.False(screen.CanEdit);

        await screen.UndoDeleteCommand.ExecuteAsync(null);
        // Undo reloads the list asynchronously, so the test waits for loading to end and the count
        // to return to four.
        await View.Until(() => !contacts.IsLoading && contacts.Items.Count == 4);
        Assert.False(screen.IsDeleted);
        Assert.DoesNotContain(L.ContactDeleted, View.Texts(window));
    }

    [AvaloniaFact]
    public async Task A_contact_deleted_elsewhere_is_marked_gone_on_refresh()
    {
        var (shell, contacts, window, _) = await ShowAsync();
        await contacts.OpenCommand.ExecuteAsync(contacts.Items[0]);
        var screen = contacts.Selected!;

        // Deletes through the API, out of the screen's view, so the refresh then finds the contact
        // gone.
        await shell.Context.Api.DeleteContactAsync(screen.Id);
        await screen.RefreshCommand.ExecuteAsync(null);

        Assert.Contains(L.ContactGone, View.Texts(window));
        Assert.False(screen.CanEdit);
    }
}

/// <summary>Shows a section's view over its view model and reads what it shows.</summary>
internal static class View
{
    public static Window Show(Control view, object viewModel)
    {
        // At 1200 by 900 the window leaves room for both list and detail, and the DataContext set
        // on the window flows down to the view.
        var window = new Window { Width = 1200, Height = 900, Content = view, DataContext = viewModel };
        window.Show();
        return window;
    }

    /// <summary>The texts of the visible text blocks, after the pending layout ran.</summary>
    public static List<string?> Texts(Window window)
    {
        // Queued dispatcher jobs and layout run first, so binding changes made just before are
        // reflected in the texts.
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        // Only effectively visible blocks count, so a text under a hidden ancestor is left out.
        // Selectable text blocks derive from TextBlock and are included.
        return window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
    }

    public static async Task Until(Func<bool> done)
    {
        // Polls every 10 ms up to 300 times, about three seconds, and the final assert turns a
        // timeout into a failed test.
        for (var i = 0; i < 300 && !done(); i++)
            await Task.Delay(10);
        Assert.True(done());
    }
}
