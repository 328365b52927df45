/*
 * Tests the team chat section over the demo server, with TeamChatViewModel bound to a TeamChatView
 * in a shown window. The Section helper builds both the way the shell does and records what the
 * section hands back: opened conversation ids, active room changes and reported errors. Tests
 * drive commands, key events, OnTeamEvent and OnNotification. They check the view model's state,
 * the server's state through the API, and the texts that the visible TextBlocks show. One test
 * connects a RealtimeClient over the demo transport so a colleague's actions arrive live.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelvoLor.Client;
using BelvoLor.Client.Auth;
using BelvoLor.Client.Demo;
using BelvoLor.Client.Realtime;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels;
using BelvoLor.Desktop.ViewModels.Inbox;
using BelvoLor.Desktop.ViewModels.TeamChat;
using BelvoLor.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace BelvoLor.Tests;

/// <summary>The team chat section over the demo server, with its view built and shown.</summary>
public class TeamChatTests
{
    /// <summary>
    /// Ids of two channels in the demo data: the support group and the direct chat with Tom.
    /// </summary>
    private const string Support = "tc-support", DirectTom = "tc-direct-tom";

    /// <summary>The section as the shell makes it: Julia signed in, the view shown, the callbacks recorded.</summary>
    private sealed class Section
    {
        public required TestShell Shell { get; init; }
        public required TeamChatViewModel Vm { get; init; }
        public required Window Window { get; init; }
        /// <summary>
        /// Conversation ids the section asked to open, in order.
        /// </summary>
        public List<string> Opened { get; } = [];
        /// <summary>
        /// Each room passed to the active-channel callback, null included.
        /// </summary>
        public List<string?> Rooms { get; } = [];
        /// <summary>
        /// Exceptions the context reported while the section was open.
        /// </summary>
        public List<Exception> Reported { get; } = [];

        public static async Task<Section> OpenAsync(Action<string?>? setActiveChannel = null)
        {
            var shell = await TestShell.AgentAsync();
            // The callbacks capture section before it is assigned, so the constructor must not
            // call them.
            Section? section = null;
            var vm = new TeamChatViewModel(shell.Context, id => section!.Opened.Add(id),
                room => { section!.Rooms.Add(room); setActiveChannel?.Invoke(room); }, () => true);
            section = new Section { Shell = shell, Vm = vm, Window = new Window { Content = new TeamChatView { DataContext = vm } } };
            // Subscribed before the load, so errors during OnShownAsync are recorded too.
            shell.Context.Reported += (_, e) => section.Reported.Add(e);
            section.Window.Show();
            await vm.OnShownAsync();
            return section;
        }

        /// <summary>
        /// Looks through both groups and directs. Single throws if the id is missing or filtered
        /// out by the search.
        /// </summary>
        public TeamChannelItemViewModel Item(string id) => Vm.Groups.Concat(Vm.Directs).Single(c => c.Id == id);

        public async Task<TeamChannelViewModel> OpenChannelAsync(string id)
        {
            await Vm.OpenChannelCommand.ExecuteAsync(Item(id));
            // Selected is the channel that the command has just opened.
            return Vm.Selected!;
        }

        /// <summary>The texts the built view shows.</summary>
        public List<string> Texts()
        {
            // Running the queue first lets the bindings update. Only visible TextBlocks count, and
            // a null text reads as empty.
            Dispatcher.UIThread.RunJobs();
            return [.. Window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? "")];
        }
    }

    /// <summary>
    /// Polls for about four seconds, 200 rounds of 20 ms, without running the UI queue.
    /// </summary>
    private static async Task UntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++)
            await Task.Delay(20);
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task Channels_load_as_groups_and_direct_chats_with_their_unread_counts_and_search()
    {
        var section = await Section.OpenAsync();
        var vm = section.Vm;

        // Sorted because the test does not rely on the order of the groups.
        Assert.Equal(["Allgemein", "Support-Team"], vm.Groups.Select(c => c.Title).Order());
        Assert.Equal(["Tom Richter"], vm.Directs.Select(c => c.Title));
        // Support has 1 unread and the whole section 2, and the rail tooltip carries the total of
        // 2.
        Assert.Equal((1, 2, L.TeamRailToolTip(2)), (section.Item(Support).UnreadCount, vm.UnreadCount, vm.RailTooltip));
        Assert.Contains("Support-Team", section.Texts());

        // The search ignores case: "support" matches "Support-Team" and leaves no direct chat.
        vm.SearchText = "support";
        Assert.Equal(["Support-Team"], vm.Groups.Select(c => c.Title));
        Assert.Empty(vm.Directs);
        vm.SearchText = "nichts";
        // With no match, the empty state shows the no-match hint, and its action does not open the
        // people picker.
        Assert.Equal((true, L.TeamNoMatchHint, false), (vm.IsEmpty, vm.EmptyText, vm.EmptyOpensPeoplePicker));
        // The empty action brings back all three channels, two groups and one direct chat.
        vm.EmptyActionCommand.Execute(null);
        Assert.Equal(3, vm.Groups.Count + vm.Directs.Count);
    }

    [AvaloniaFact]
    public async Task Opening_a_channel_shows_its_messages_reads_it_and_opens_the_conversation_it_names()
    {
        var section = await Section.OpenAsync();

        var channel = await section.OpenChannelAsync(Support);

        // The channel's one message mentions the current user and starts a thread.
        var mention = Assert.Single(channel.Messages);
        Assert.Equal((true, true, "Tom Richter"), (mention.HasMentionForCurrentUser, mention.HasThreadRoot, mention.SenderLabel));
        Assert.Contains(mention.DisplayMessage, section.Texts());
        // Opening the channel reported it once as the active room.
        Assert.Equal([Support], section.Rooms);
        // Reading it clears Support's 1, so the section's total drops from 2 to 1.
        Assert.Equal((0, 1), (section.Item(Support).UnreadCount, section.Vm.UnreadCount));
        // The server also stores the channel as read.
        Assert.Equal(0, (await section.Shell.Context.Api.GetTeamChannelAsync(Support))!.UnreadCount);

        // The thread is a conversation, opened through the section's callback.
        channel.OpenThreadCommand.Execute(mention);
        Assert.Equal([Demo.Handoff], section.Opened);
    }

    [AvaloniaFact]
    public async Task A_message_is_sent_with_the_member_picked_from_the_mentions()
    {
        var section = await Section.OpenAsync();
        var channel = await section.OpenChannelAsync(Support);

        channel.ComposerText = "Danke @to";
        // "@to" leaves Tom as the only suggestion. Picking him replaces the fragment with his full
        // name and a trailing space.
        var tom = Assert.Single(channel.MentionSuggestions);
        channel.SelectMemberCommand.Execute(tom);
        channel.ComposerText += "ich schaue es mir an";
        await channel.SendCommand.ExecuteAsync(null);

        var sent = channel.Messages[^1];
        // Once sent, the message is confirmed, marked as outgoing, and the composer is empty.
        Assert.Equal(("Danke @Tom Richter ich schaue es mir an", false, true, ""), (sent.Message.Content, sent.IsPending, sent.IsOutgoing, channel.ComposerText));
        // The mention is stored as Tom's user id.
        Assert.Equal(DemoData.ColleagueId, Assert.Single(sent.Message.Mentions));
        Assert.Contains(sent.DisplayMessage, section.Texts());

        // The keys pick as well: Down marks the second member, Enter takes it and sends nothing.
        var general = await section.OpenChannelAsync("tc-general");
        // A bare "@" lists every member, with the first one marked.
        general.ComposerText = "@";
        // The composer is found by its text.
        var composer = section.Window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Text == "@");
        composer.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Down });
        Assert.Equal([false, true, false], general.MentionSuggestions.Select(m => m.IsSelected));
        composer.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        // Enter puts the marked member into the text and sends nothing, so the channel keeps the
        // messages it had.
        Assert.Equal(("@Kai Sommer ", 3), (general.ComposerText, general.Messages.Count));
    }

    [AvaloniaFact]
    public async Task Own_messages_are_edited_and_deleted()
    {
        var section = await Section.OpenAsync();
        var channel = await section.OpenChannelAsync(Support);
        channel.ComposerText = "Ich übernehme";
        await channel.SendCommand.ExecuteAsync(null);
        var own = channel.Messages[^1];
        // The first message is a colleague's, so it cannot be edited or deleted.
        Assert.False(channel.Messages[0].CanManageMessage);

        section.Vm.BeginEditMessageCommand.Execute(own);
        // Starting an edit copies the message into the composer and renames the send button.
        Assert.Equal((true, "Ich übernehme", L.TeamSaveEdit), (channel.IsEditing, channel.ComposerText, channel.SendLabel));
        // Escape in the composer leaves the edit, as its hint says.
        section.Window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Text == "Ich übernehme")
            .RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        // Escape ends the edit and clears the composer.
        Assert.Equal((false, ""), (channel.IsEditing, channel.ComposerText));
        section.Vm.BeginEditMessageCommand.Execute(own);
        channel.ComposerText = "Ich übernehme das";
        await channel.SendCommand.ExecuteAsync(null);
        // Sending while editing changes the same message object in place and marks it edited.
        Assert.Equal(("Ich übernehme das", true, false), (own.DisplayMessage, own.IsEdited, channel.IsEditing));

        await section.Vm.DeleteMessageCommand.ExecuteAsync(own);
        // A deleted message stays in the list as removed text and can no longer be managed.
        Assert.Equal((true, L.TeamMessageRemoved, false), (own.IsRemoved, own.DisplayMessage, own.CanManageMessage));
        Assert.Contains(L.TeamMessageRemoved, section.Texts());
    }

    [AvaloniaFact]
    public async Task A_message_the_server_refused_is_sent_again_on_retry()
    {
        var section = await Section.OpenAsync();
        var channel = await section.OpenChannelAsync(Support);
        var api = section.Shell.Context.Api;
        // While the channel is archived, the server refuses new messages.
        await api.UpdateTeamChannelAsync(Support, isArchived: true);

        channel.ComposerText = "Kommt das an?";
        await channel.SendCommand.ExecuteAsync(null);
        var failed = channel.Messages[^1];
        // The refused message stays in the list as failed, with one reported error and the
        // not-sent text.
        Assert.Equal((true, 1), (failed.IsFailed, section.Reported.Count));
        Assert.Contains(L.NotSent, section.Texts());

        await api.UpdateTeamChannelAsync(Support, isArchived: false);
        // Retry sends the same item again once the channel is open to messages.
        await channel.RetryMessageCommand.ExecuteAsync(failed);

        // The item is no longer failed or pending, and the server's list starts with its text.
        Assert.Equal((false, false, "Kommt das an?"), (failed.IsFailed, failed.IsPending, (await api.GetTeamMessagesAsync(Support)).Items[0].Content));
    }

    [AvaloniaFact]
    public async Task A_file_goes_up_into_the_channel_and_is_saved_from_its_card()
    {
        var section = await Section.OpenAsync();
        var channel = await section.OpenChannelAsync(DirectTom);
        var bytes = Encoding.UTF8.GetBytes("Sammelbestellung: 12 Stück");

        // The second file is one byte over MaxFileBytes. It is refused with a report, and only the
        // first file goes up.
        channel.AddFiles([new TestFile("bestellung.txt", "text/plain", bytes), new TestFile("gross.bin", "application/octet-stream",
            new byte[TeamChannelViewModel.MaxFileBytes + 1])]);
        await UntilAsync(() => channel.Uploads.Count == 0);

        var attachment = Assert.Single(channel.Messages[^1].Attachments);
        // A text/plain file can be opened directly.
        Assert.Equal(("bestellung.txt", true), (attachment.FileName, attachment.CanOpenDirectly));
        Assert.Equal(L.TeamFileTooLarge("gross.bin"), Assert.Single(section.Reported).Message);
        Assert.Contains("bestellung.txt", section.Texts());
        await channel.SaveFileCommand.ExecuteAsync(attachment);
        // Saving writes exactly the uploaded bytes to the test dialog's stream.
        Assert.Equal(bytes, section.Shell.Dialogs.Saved!.ToArray());
    }

    /// <summary>The live room's copy of a shown message takes its place: a loaded preview stays on
    /// its card, and the channel's row shows the changed text.</summary>
    [AvaloniaFact]
    public async Task A_live_copy_of_a_message_keeps_its_preview_and_updates_the_channel_row()
    {
        var section = await Section.OpenAsync();
        var channel = await section.OpenChannelAsync(DirectTom);
        channel.AddFiles([new TestFile("foto.png", "image/png", Encoding.UTF8.GetBytes("Bilddaten"))]);
        // Waits until the image's preview has loaded on its card.
        await UntilAsync(() => channel.Messages[^1].Attachments is [{ HasPreview: true }]);
        var shown = channel.Messages[^1];
        var card = shown.Attachments[0];

        // A live update of the same message with changed content.
        section.Vm.OnTeamEvent(new TeamChatEvent("team.message.updated", DirectTom, shown.Id, DemoData.AgentId, null,
            shown.Message with { Content = "Das Foto" }, true));

        // The card object and its preview are kept, and the channel's row shows the new text.
        Assert.Equal((card, true, "Das Foto"), (shown.Attachments[0], card.HasPreview, channel.Item.LastMessageText));
    }

    [AvaloniaFact]
    public async Task A_direct_chat_opens_from_the_people_list()
    {
        var section = await Section.OpenAsync();
        var vm = section.Vm;
        // People must be loaded before the search. "kai" leaves one person.
        await vm.LoadPeopleCommand.ExecuteAsync(null);
        vm.PeopleSearch = "kai";

        await vm.OpenDirectChatCommand.ExecuteAsync(Assert.Single(vm.People));

        // The direct chat is opened, selected, listed among directs and shows its no-messages
        // hint.
        Assert.Equal(("Kai", true), (vm.Selected!.Title.Split(' ')[0], vm.Selected.Item.IsDirect));
        Assert.Contains(vm.Selected.Item, vm.Directs);
        Assert.Contains(L.TeamNoMessages, section.Texts());
    }

    [AvaloniaFact]
    public async Task A_group_is_created_with_the_members_picked()
    {
        var section = await Section.OpenAsync();
        var vm = section.Vm;
        await vm.LoadPeopleCommand.ExecuteAsync(null);
        // Creating a group stays disabled until a name and members are set.
        Assert.False(vm.CreateGroupCommand.CanExecute(null));

        vm.GroupName = "Quartalszahlen";
        var lena = vm.GroupCandidates.Single(c => c.DisplayName.StartsWith("Lena"));
        vm.ToggleMemberSelectionCommand.Execute(lena);
        await vm.CreateGroupCommand.ExecuteAsync(null);

        var group = vm.Selected!.Item;
        // After creating, the name field clears and the picked candidate is unselected.
        Assert.Equal(("Quartalszahlen", "", false), (group.Title, vm.GroupName, lena.IsSelected));
        // The creating agent is the first member, followed by the one picked.
        Assert.Equal([DemoData.AgentId, lena.UserId], group.Channel.Members.Select(m => m.User.Id));
        Assert.Contains(group, vm.Groups);
    }

    [AvaloniaFact]
    public async Task A_colleagues_message_and_read_marker_arrive_live_in_the_open_channel()
    {
        // realtime is assigned before the section's callback first runs, which happens when a
        // channel opens. Each room then goes on to the client.
        RealtimeClient? realtime = null;
        var section = await Section.OpenAsync(room => realtime!.SetActiveTeamChannel(room));
        var server = section.Shell.Server;
        var services = section.Shell.Services;
        // The client uses the test shell's own session and options, over a transport on the same
        // demo server.
        realtime = new RealtimeClientFactory(services.GetRequiredService<AuthSession>(), new DemoRealtimeTransportFactory(server, false),
            services.GetRequiredService<BelvoLorClientOptions>(), TimeProvider.System).Create(DemoData.TenantMuster);
        await using var _ = realtime;
        var connected = new TaskCompletionSource();
        realtime.StateChanged += (_, state) => { if (state == RealtimeState.Connected) connected.TrySetResult(); };
        // Batches are posted to the UI thread and converted. OfType drops every event that is not
        // a team event.
        realtime.EventsReceived += (_, batch) => Dispatcher.UIThread.Post(() =>
        {
            foreach (var teamEvent in batch.Select(e => e.ToTeamChatEvent()).OfType<TeamChatEvent>())
                section.Vm.OnTeamEvent(teamEvent);
        });
        // The channel is opened before Start, so the client knows the active room when it
        // connects.
        var channel = await section.OpenChannelAsync(DirectTom);
        realtime.Start();
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The channel's latest message is the agent's own, not yet seen by Tom.
        var own = channel.Messages[^1];
        Assert.False(own.IsSeen);

        using var tomSide = Demo.Over(server);
        var tom = await tomSide.SignInAsync("tom@demo.example");
        var sent = await tom.SendTeamMessageAsync(DirectTom, "Passt, danke!");
        // Tom reads up to his reply, which also covers the agent's earlier message.
        await tom.MarkTeamChannelReadAsync(DirectTom, sent!.Id);

        // Waits until Tom's reply is the newest message and the own message shows as seen.
        await UntilAsync(() => channel.Messages[^1].Id == sent.Id && own.IsSeen);
        // The channel stays at 0 unread because it is open, and its row shows the reply.
        Assert.Equal((0, "Passt, danke!"), (channel.Item.UnreadCount, channel.Item.LastMessageText));
        Assert.Contains(L.TeamSeen, section.Texts());
    }

    [AvaloniaFact]
    public async Task A_conversation_shared_from_its_screen_lands_in_the_channel_as_a_reference()
    {
        var section = await Section.OpenAsync();
        // A conversation built on the same context, with a callback that does nothing.
        var conversation = new ConversationViewModel(Demo.Handoff, section.Shell.Context, _ => { });
        await conversation.LoadAsync();
        await conversation.OpenTeamShareCommand.ExecuteAsync(null);
        conversation.SelectTeamShareChannelCommand.Execute(conversation.TeamShareChannels.Single(c => c.Title == "Allgemein"));
        conversation.TeamShareNote = "Kann das jemand übernehmen?";
        await conversation.ShareToTeamCommand.ExecuteAsync(null);

        // The share went to Allgemein, which is tc-general.
        var shared = (await section.OpenChannelAsync("tc-general")).Messages[^1];
        // The shared message shows the note, refers to the conversation as a thread root and
        // counts as outgoing.
        Assert.Equal(("Kann das jemand übernehmen?", true, true), (shared.DisplayMessage, shared.HasThreadRoot, shared.IsOutgoing));
        Assert.Contains(L.TeamConversationReference, section.Texts());
    }

    /// <summary>The rail counts unmuted channels; events of other channels count, the agent's own
    /// read marker clears, and an event of the wrong shape changes nothing. A notification of a
    /// message in another channel shows it on that channel's row with the server's count.</summary>
    [AvaloniaFact]
    public async Task The_rail_count_follows_team_events_of_the_other_channels()
    {
        var section = await Section.OpenAsync();
        var vm = section.Vm;
        // Builds an event with message id "m" and a user that may be null.
        TeamChatEvent Event(string name, string channel, string? user = null, bool? muted = null, bool valid = true) =>
            new(name, channel, "m", user!, muted, null, valid);

        // The agent's own read marker clears tc-general, dropping the total from 2 to 1. The event
        // marked invalid changes nothing.
        vm.OnTeamEvent(Event("team.read", "tc-general", DemoData.AgentId));
        vm.OnTeamEvent(Event("team.channel.updated", Support, muted: false, valid: false));
        Assert.Equal((1, true, "1"), (vm.UnreadCount, vm.HasUnread, vm.UnreadBadgeText));

        // Muting Support takes its 1 off the rail's count.
        vm.OnTeamEvent(Event("team.channel.updated", Support, muted: true));
        using var tomSide = Demo.Over(section.Shell.Server);
        // Tom really sends, so the server holds the count that the notification leads the section
        // to show.
        await (await tomSide.SignInAsync("tom@demo.example")).SendTeamMessageAsync(DirectTom, "Hallo");
        vm.OnNotification(new NotificationEvent("n", NotificationKinds.TeamMessageEvent, "Tom", "Hallo", null, null, null, DirectTom, false));
        await UntilAsync(() => section.Item(DirectTom).LastMessageText == "Hallo");
        // The notification gives the direct chat 1 unread. With Support muted, the rail again
        // shows 1.
        Assert.Equal((1, 1), (vm.UnreadCount, section.Item(DirectTom).UnreadCount));
    }
}
