using System.Net;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Demo;
using BelvoLor.Client.Http;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.ViewModels.Tickets;
using BelvoLor.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace BelvoLor.Tests;

/// <summary>The tickets section over the demo server, with its views built and shown.</summary>
public class TicketsTests
{
    /// <summary>
    /// The view is shown before OnShownAsync, so the first load fills a live view. The default page
    /// size is 25.
    /// </summary>
    private static async Task<(TestShell Shell, TicketsViewModel Tickets, Window Window)> ShowAsync(int pageSize = 25)
    {
        var shell = await TestShell.AgentAsync();
        var tickets = new TicketsViewModel(shell.Context) { PageSize = pageSize };
        var window = View.Show(new TicketsView(), tickets);
        await tickets.OnShownAsync();
        return (shell, tickets, window);
    }

    private static async Task<TicketViewModel> OpenAsync(TicketsViewModel tickets, string id)
    {
        await tickets.OpenCommand.ExecuteAsync(tickets.Items.Single(i => i.Id == id));
        return tickets.Selected!;
    }

    [AvaloniaFact]
    public async Task The_list_loads_page_by_page_searches_the_loaded_ones_and_tells_the_counts_on_the_rail()
    {
        // A page size of 2 splits the 3 demo tickets over two pages.
        var (_, tickets, window) = await ShowAsync(pageSize: 2);
        Assert.Equal(2, tickets.Items.Count);
        Assert.Equal((L.TicketsRailToolTip(2, 1), "1", true), (tickets.RailTooltip, tickets.UnreadBadgeText, tickets.HasUnread));

        tickets.SearchText = "gutschein";
        // The search covers only loaded tickets. With nothing matching yet, the hint points to
        // loading more.
        Assert.Contains(L.TicketsNoMatchMoreHint, View.Texts(window));

        await tickets.LoadMoreCommand.ExecuteAsync(null);
        // Loading more while searching shows only the matches: t-3 alone.
        Assert.Equal("t-3", Assert.Single(tickets.Items).Id);
        Assert.False(tickets.HasMore);
        tickets.SearchText = "";
        Assert.Equal(3, tickets.Items.Count);
        // With every page loaded, the load-more button is gone.
        Assert.DoesNotContain(L.TicketsLoadMore, View.Texts(window).Select(t => t ?? ""));
    }

    [AvaloniaFact]
    public async Task A_ticket_shows_its_description_requester_and_history_and_takes_a_reply_and_an_internal_note()
    {
        var (_, tickets, window) = await ShowAsync();
        var ticket = await OpenAsync(tickets, "t-1");
        Assert.Contains("Der Rechnungsbetrag wurde zweimal abgebucht.", View.Texts(window));
        Assert.Contains("Martina Keller", View.Texts(window));
        Assert.Equal([true, false], ticket.Comments.Select(c => c.IsInternal));

        ticket.CommentText = "Gutschrift ist veranlasst.";
        await ticket.AddCommentCommand.ExecuteAsync(null);
        ticket.SetInternalModeCommand.Execute(null);
        Assert.Equal(L.TicketInternalPlaceholder, ticket.CommentPlaceholder);
        ticket.CommentText = "Nur fürs Team.";
        await ticket.AddCommentCommand.ExecuteAsync(null);

        // Both new entries are appended: the reply as public, the note as internal.
        Assert.Equal([true, false, false, true], ticket.Comments.Select(c => c.IsInternal));
        Assert.Equal("", ticket.CommentText);
        // An empty text makes commenting impossible.
        Assert.False(ticket.CanComment);
        Assert.Contains("Nur fürs Team.", View.Texts(window));
        Assert.Contains(ticket.HeaderDetails, View.Texts(window)); // the header's time follows the new entries
    }

    [AvaloniaFact]
    public async Task Resolve_asks_first_then_resolves_and_the_counts_follow()
    {
        var (_, tickets, window) = await ShowAsync();
        var ticket = await OpenAsync(tickets, "t-1");

        ticket.ResolveCommand.Execute(null);
        Assert.Contains(L.TicketResolveQuestion, View.Texts(window));
        ticket.CancelResolveCommand.Execute(null);
        Assert.Equal("open", ticket.Item.Status);

        ticket.ResolveCommand.Execute(null);
        await ticket.ConfirmResolveCommand.ExecuteAsync(null);

        Assert.Equal("resolved", ticket.Item.Status);
        Assert.DoesNotContain("resolved", View.Texts(window)); // the chip names the status, not its key
        // The counts refresh after the resolve, so the test waits for them.
        await View.Until(() => tickets.Counts?.Open == 1);
        Assert.False(tickets.HasUnread);
    }

    /// <summary>A seat the server no longer lets write keeps the text and takes the send away; a
    /// read-only workspace hides the reply box and says why.</summary>
    [AvaloniaFact]
    public async Task A_refused_write_takes_commenting_away_and_a_read_only_workspace_hides_the_reply_box()
    {
        var (shell, tickets, window) = await ShowAsync();
        var reported = new List<Exception>();
        shell.Context.Reported += (_, e) => reported.Add(e);
        // Ticket t-4 belongs to the other workspace, so the list is reloaded after the switch.
        await shell.Services.GetRequiredService<AuthSession>().SwitchTenantAsync(DemoData.TenantBeispiel);
        await tickets.LoadAsync();
        var ticket = await OpenAsync(tickets, "t-4");

        ticket.CommentText = "Hallo";
        await ticket.AddCommentCommand.ExecuteAsync(null);

        Assert.Equal("ERR_LITE_SEAT_RESTRICTED", Assert.IsType<ApiException>(Assert.Single(reported)).Code);
        // The refusal keeps the typed text and takes away commenting, but resolving stays allowed.
        Assert.Equal(("Hallo", false, true), (ticket.CommentText, ticket.CanComment, ticket.CanResolve));

        // A TenantReadOnly report through the context turns the section read-only. The reopened
        // ticket then shows why.
        shell.Context.Report(new ApiException(HttpStatusCode.Forbidden, ApiErrorCodes.TenantReadOnly, "read only"));
        ticket = await OpenAsync(tickets, "t-4");
        Assert.Contains(L.ErrorTenantReadOnly, View.Texts(window));
        Assert.DoesNotContain(L.TicketAddComment, View.Texts(window));
        Assert.False(ticket.ResolveCommand.CanExecute(null));
    }
}
