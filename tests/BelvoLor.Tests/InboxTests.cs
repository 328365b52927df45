/*
 * Tests the inbox through a real InboxView under Avalonia's headless test runner. The tests drive
 * it by setting control properties and clicking visible text through the Ui helpers, then check
 * both the InboxViewModel and what the view shows. OpenAsync builds the view model on a
 * TestShell's context, binds it to an InboxView in a shown 320×900 window, loads it and flushes
 * pending UI work. The last test feeds hand-built RealtimeEvents through RealtimeEventRouter to
 * check the live changes to rows, previews and the unread badge.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using BelvoLor.Client.Api;
using BelvoLor.Client.Demo;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Inbox;
using BelvoLor.Desktop.Views;

namespace BelvoLor.Tests;

/// <summary>The inbox jobs, run through the built InboxView over the demo server.</summary>
public class InboxTests
{
    [AvaloniaFact]
    public async Task Every_view_shows_its_count_and_the_handoff_view_lists_the_queue()
    {
        var (_, inbox, view) = await OpenAsync();
        // A filter without a count is mapped to -1, so a missing count fails the comparison
        // instead of matching.
        Assert.Equal([5, 2, 1, 2], inbox.Filters.Select(f => f.Count ?? -1));
        Assert.Equal(L.InboxViewText(L.FilterActive, 5), inbox.ViewText);

        // The Handoff filter is selected through the ComboBox, indexing Filters by the enum's
        // value, so the view's binding triggers the reload.
        view.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedItem = inbox.Filters[(int)InboxFilter.Handoff];
        await Ui.Until(() => !inbox.IsLoading);

        Assert.Equal(["Martina Keller", "Heike Brandes"], inbox.Items.Select(i => i.DisplayName));
        Assert.True(Ui.Shows(view, "Heike Brandes"));
        Assert.False(Ui.Shows(view, "Thomas Brandt"));
    }

    [AvaloniaFact]
    public async Task Search_and_Mine_narrow_the_rows_and_the_empty_state_leads_back()
    {
        var (_, inbox, view) = await OpenAsync();

        // The search box is found by its areaSearch class, because the view may hold other text
        // boxes.
        view.GetLogicalDescendants().OfType<TextBox>().Single(t => t.Classes.Contains("areaSearch")).Text = "keine solche Anfrage";
        await Ui.Until(() => inbox.IsEmpty);
        Assert.True(Ui.Shows(view, L.InboxEmptySearchHint));
        Ui.Click(view, L.InboxClearSearch);
        // Clearing the search brings back the five active rows.
        await Ui.Until(() => inbox.Items.Count == 5);

        Ui.Click(view, L.FilterMine);
        await Ui.Until(() => inbox.Items.Count == 3);
        Assert.Equal(["Camille Martin", "Thomas Brandt", "Sabine Roth"], inbox.Items.Select(i => i.DisplayName));
    }

    [AvaloniaFact]
    public async Task Load_more_brings_the_next_page()
    {
        var shell = await TestShell.AgentAsync();
        // A visitor's open conversation goes on, so each start is closed to make the next one new.
        var started = new List<string>();
        // Each start is closed and all are reopened afterwards, so PageSize new active
        // conversations join the five seeded ones.
        for (var i = 0; i < InboxViewModel.PageSize; i++)
        {
            started.Add((await shell.Context.Api.StartConversationAsync("v-1002", $"Guten Tag ({i})", null))!);
            await shell.Context.Api.CloseConversationAsync(started[^1]);
        }
        foreach (var id in started)
            await shell.Context.Api.ReopenConversationAsync(id);
        var (_, inbox, view) = await OpenAsync(shell);
        // The first page is full, and Load more brings the remaining five, after which HasMore is
        // false.
        Assert.Equal(InboxViewModel.PageSize, inbox.Items.Count);

        Ui.Click(view, L.LoadMore);

        await Ui.Until(() => inbox.Items.Count == InboxViewModel.PageSize + 5);
        Assert.False(inbox.HasMore);
    }

    [AvaloniaFact]
    public async Task A_row_opens_its_conversation_and_live_events_update_the_rows_and_the_rail()
    {
        string? opened = null;
        var (shell, inbox, view) = await OpenAsync(open: id => opened = id);
        // The badge text and the rail tooltip both show the 4 unread conversations.
        Assert.Equal(("4", L.ConversationsRailToolTip(4)), (inbox.UnreadBadgeText, inbox.RailTooltip));

        Ui.Click(view, "Sabine Roth");
        Assert.Equal("c0a80001-0000-4000-8000-000000000004", opened);
        // A loaded ConversationViewModel for the opened id gives the router an open conversation
        // to update.
        var conversation = new ConversationViewModel(opened, shell.Context, _ => { });
        await conversation.LoadAsync();
        var refreshes = 0;
        // The router gets the inbox, a getter for the open conversation, and a callback it runs
        // when a refresh is needed; the counter records those calls.
        var router = new RealtimeEventRouter(inbox, () => conversation, () => refreshes++);
        router.Route([
            Event("message.new", $$"""{"conversation_id":"{{opened}}","id":"m-live","sender_type":"visitor","content":"Ist die Adresse geändert?"}"""),
            Event("visitor.presence.update", """{"visitor_id":"v-1004","status":"online"}"""),
            Event("conversation.assigned", """{"conversation_id":"c0a80001-0000-4000-8000-000000000001"}"""),
        ]);

        // The row with the new message moves to the top, takes the presence from the visitor event
        // and is marked as the open one.
        Assert.Equal(("Sabine Roth", "online", true), (inbox.Items[0].DisplayName, inbox.Items[0].Presence, inbox.Items[0].IsOpen));
        Assert.True(Ui.Shows(view, "Ist die Adresse geändert?"));
        // Only the assignment event asks for a refresh here.
        Assert.Equal(1, refreshes);
        await inbox.RefreshAsync();
        var row = inbox.Items.Single(i => i.Id == opened);
        Assert.Equal("Ist die Adresse geändert?", row.LastMessagePreview);
        // A later message the reload knows of, and that never came live, ends that preview.
        await shell.Context.Api.SendMessageAsync(opened, "Ja, sie ist geändert.");
        await inbox.RefreshAsync();
        // Once the reload knows of the later message, the row's preview is compared with the
        // conversation's subject.
        Assert.Equal(row.Conversation.Subject, row.LastMessagePreview);
        inbox.MarkRead("c0a80001-0000-4000-8000-000000000001");
        // Marking the other conversation read is expected to leave a badge of 1.
        Assert.Equal("1", inbox.UnreadBadgeText);
    }

    /// <summary>
    /// The event's third constructor argument is left null.
    /// </summary>
    private static RealtimeEvent Event(string name, string json) => new(name, JsonDocument.Parse(json).RootElement, null);

    private static async Task<(TestShell Shell, InboxViewModel Inbox, InboxView View)> OpenAsync(TestShell? shell = null,
        Action<string>? open = null)
    {
        shell ??= await TestShell.AgentAsync();
        var inbox = new InboxViewModel(shell.Context, open ?? (_ => { }));
        var view = new InboxView { DataContext = inbox };
        // The window must be shown so the view is laid out and its rows can be found and clicked.
        new Window { Width = 320, Height = 900, Content = view }.Show();
        await inbox.LoadAsync();
        // Flushing runs the pending UI work, so assertions see the loaded rows.
        Ui.Flush();
        return (shell, inbox, view);
    }
}
