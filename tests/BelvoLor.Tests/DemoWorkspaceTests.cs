/*
 * Checks BelvoLorApi's workspace calls against the demo server's seed data. It covers
 * notifications and their preferences, canned responses, team members and departments, tickets,
 * contacts, live visitors and team chat. Most tests take a fresh signed-in API from
 * Demo.AgentAsync, so each starts from the same seed state. The team-chat test builds its own
 * provider because it also needs the FileTransferClient from the same container. Assertions check
 * seeded counts and ids and how each write changes the later reads.
 */
using BelvoLor.Client.Api;
using BelvoLor.Client.Demo;
using BelvoLor.Client.Http;
using Microsoft.Extensions.DependencyInjection;

namespace BelvoLor.Tests;

/// <summary>Notifications, directory, tickets, contacts, visitors and team chat against the demo server.</summary>
public class DemoWorkspaceTests
{
    [Fact]
    public async Task Notifications_are_read_and_preferences_saved()
    {
        var api = await Demo.AgentAsync();

        var notifications = await api.GetNotificationsAsync();
        // The unread count goes from 2, to 1 after one notification is marked, to 0 after marking
        // all.
        Assert.Equal(2, await api.GetUnreadNotificationCountAsync());
        await api.MarkNotificationReadAsync(notifications[0].Id);
        Assert.Equal(1, await api.GetUnreadNotificationCountAsync());
        await api.MarkAllNotificationsReadAsync();
        var preferences = await api.GetNotificationPreferencesAsync();
        // With(new SetSound(false)) yields changed preferences. The read-back below shows they
        // were saved.
        await api.SaveNotificationPreferencesAsync(preferences!.With(new SetSound(false)));

        Assert.Equal((0, false), (await api.GetUnreadNotificationCountAsync(), (await api.GetNotificationPreferencesAsync())!.SoundEnabled));
        // The list fetched before the marks is used, so this checks the seeded mention in the
        // support channel.
        Assert.Contains(notifications, n => n is { IsMention: true, ChannelId: "tc-support" });
    }

    [Fact]
    public async Task Canned_responses_team_members_and_departments()
    {
        var api = await Demo.AgentAsync();

        var canned = await api.GetCannedResponsesAsync();
        var members = await api.GetTeamMembersAsync();
        var departments = await api.GetDepartmentsAsync();

        Assert.Contains(canned, c => c.Shortcut == "rechnung");
        Assert.True(members.Single(m => m.UserId == DemoData.ColleagueId).IsAssignable);
        // Single throws unless exactly one department is named Support.
        Assert.Equal(2, departments.Single(d => d.Name == "Support").MemberCount);
    }

    [Fact]
    public async Task A_ticket_gets_a_comment_and_is_resolved()
    {
        var api = await Demo.AgentAsync();

        // Three tickets are seeded. The ticket checked below receives a public comment and is then
        // resolved.
        Assert.Equal(3, (await api.GetTicketsAsync()).Total);
        await api.AddTicketCommentAsync("t-1", "Erstattung angewiesen.", isInternal: false);
        await api.ResolveTicketAsync("t-1");

        // The comment count confirms the new comment landed alongside the ticket's existing ones.
        Assert.Equal(3, (await api.GetTicketCommentsAsync("t-1")).Count);
        Assert.Equal("resolved", (await api.GetTicketAsync("t-1"))!.Status);
        // The counts are read after resolving, so they show the resolved ticket no longer counted
        // as open.
        Assert.Equal(new TicketCounts(1, 0), await api.GetTicketCountsAsync());
    }

    [Fact]
    public async Task Contacts_are_searched_created_checked_changed_deleted_and_restored()
    {
        var api = await Demo.AgentAsync();

        // A lower-case search finds the single contact ct-3. Sorting by score puts the same
        // contact first.
        var found = await api.GetContactsAsync(new ContactQuery { Search = "brandt" });
        var best = await api.GetContactsAsync(new ContactQuery { SortByScore = true });
        // An address without an at sign is refused with a validation error, and nothing is
        // created.
        var invalid = await Assert.ThrowsAsync<ApiException>(() => api.CreateContactAsync(new ContactDraft("kein-at-zeichen")));
        var created = await api.CreateContactAsync(new ContactDraft("nina@example.com", Name: "Nina Neu", Tags: ["vip"]));
        await api.UpdateContactAsync(created!.Id, new ContactChanges(Phone: "+49 30 123"));
        await api.DeleteContactAsync(created.Id);
        // A deleted contact drops out of search, giving a total of 0. Restoring brings it back
        // with the phone number set before deletion.
        var afterDelete = await api.GetContactsAsync(new ContactQuery { Search = "Nina" });
        var restored = await api.RestoreContactAsync(created.Id);

        Assert.Equal(("ct-3", "ct-3", ApiErrorCodes.ValidationError), (Assert.Single(found.Items).Id, best.Items[0].Id, invalid.Code));
        Assert.Equal((0, "+49 30 123"), (afterDelete.Total, restored!.Phone));
        Assert.Equal("ct-1", (await api.GetContactByVisitorAsync("v-1001"))!.Id);
        // A visitor without a contact yields null rather than an exception.
        Assert.Null(await api.GetContactByVisitorAsync("v-1002"));
    }

    [Fact]
    public async Task Live_visitors_their_sessions_and_a_started_conversation()
    {
        var api = await Demo.AgentAsync();

        var live = await api.GetLiveVisitorsAsync();
        var sessions = await api.GetVisitorActivityAsync("v-1003");
        var id = await api.StartConversationAsync("v-1002", "Kann ich Ihnen helfen?", null);
        var started = await api.GetConversationAsync(id!);

        // The live list and the separate count both report five visitors.
        Assert.Equal((5, 5), (live.Entries.Count, await api.GetLiveVisitorCountAsync()));
        Assert.Equal(3, sessions!.Count);
        // Current picks the visitor's current session from the three, and CurrentPage gives that
        // session's page, which is checked by title.
        Assert.Equal("Passwort zurücksetzen", VisitorSessions.CurrentPage(VisitorSessions.Current(sessions, null)!)!.Title);
        // The visitor's open conversation goes on and becomes the caller's.
        Assert.Equal(("c0a80001-0000-4000-8000-000000000002", "assigned", DemoData.AgentId), (id, started.Status, started.AssignedUserId));
    }

    [Fact]
    public async Task Team_chat_sends_with_a_file_and_mention_edits_reads_and_opens_channels()
    {
        using var sp = Demo.Over(new DemoApiHandler(TimeProvider.System));
        var api = await sp.SignInAsync();
        var support = (await api.GetTeamChannelsAsync()).Items.Single(c => c.Name == "Support-Team");

        var upload = await api.StartTeamFileUploadAsync("plan.txt", "text/plain", 4);
        // The upload sends exactly the 4 bytes that StartTeamFileUploadAsync declared, with the
        // same content type.
        await sp.GetRequiredService<FileTransferClient>().UploadAsync(upload.UploadUrl, new MemoryStream("plan"u8.ToArray()), 4, "text/plain");
        var sent = await api.SendTeamMessageAsync(support.Id, "@Tom schau mal", fileIds: [upload.FileId]);
        // The edited text's mention resolves to the colleague's user id.
        var edited = await api.EditTeamMessageAsync(sent!.Id, "@Tom Richter bitte ansehen");
        // With limit 1 the newest message must be the one just sent, carrying the uploaded file.
        var newest = (await api.GetTeamMessagesAsync(support.Id, limit: 1)).Items.Single();
        await api.MarkTeamChannelReadAsync(support.Id, sent.Id);
        var file = await api.GetTeamFileAsync(upload.FileId, download: true);
        var direct = await api.OpenTeamDirectChannelAsync(DemoData.ColleagueId);
        // The caller creates the group channel, and CanManage is true for it.
        var group = await api.CreateTeamChannelAsync("Projekt", [DemoData.ColleagueId]);
        // The message is deleted before the unread checks, so it plays no part in them.
        await api.DeleteTeamMessageAsync(sent.Id);

        Assert.Equal([DemoData.ColleagueId], edited!.Mentions);
        Assert.Equal((sent.Id, "plan.txt"), (newest.Id, Assert.Single(newest.Attachments).FileName));
        Assert.Equal(("plan.txt", "tc-direct-tom", true), (file!.FileName, direct!.Id, group!.CanManage));
        // One unread message is left. Muting tc-general drops the count to 0, so the unread
        // message lies there and muted channels are not counted.
        Assert.Equal(1, await api.GetTeamUnreadCountAsync());
        await api.SetTeamChannelMutedAsync("tc-general", true);
        Assert.Equal(0, await api.GetTeamUnreadCountAsync());
    }
}
