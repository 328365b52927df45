/*
 * Runs the conversation jobs through a built ConversationView on the Avalonia headless platform,
 * with its view model loaded from the demo server behind a TestShell. OpenAsync creates the shell,
 * view model and view, shows the view in a window and loads the conversation before any test acts.
 * The Ui helpers then click buttons by text or automation name, open flyouts and poll with Until.
 * They flush the UI thread each round so the demo server's answers reach the bindings. Most tests
 * check the outcome both in the view or view model and in what the server returns when asked
 * afterwards.
 */
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Controls.Primitives;
using BelvoLor.Client.Api;
using BelvoLor.Client.Demo;
using BelvoLor.Client.Realtime;
using Microsoft.Extensions.Time.Testing;
using System.Text.Json;
using BelvoLor.Desktop.Behaviors;
using BelvoLor.Desktop.Localization;
using BelvoLor.Desktop.Services;
using BelvoLor.Desktop.ViewModels.Inbox;
using BelvoLor.Desktop.Views;

namespace BelvoLor.Tests;

/// <summary>The conversation jobs, each run through the built ConversationView over the demo server.</summary>
public class ConversationViewTests
{
    [AvaloniaFact]
    public async Task A_reply_sent_with_Enter_stands_in_the_history_and_in_the_view()
    {
        var (shell, vm, view) = await OpenAsync();

        var composer = Named<TextBox>(view, "ComposerBox");
        composer.Text = "Ich sehe mir das an.";
        // A KeyDown with Enter raised on the composer sends the text as the keyboard would. Until
        // then waits for the last bubble to turn sent.
        composer.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await Ui.Until(() => vm.Messages[^1].IsSent);

        // Page 1 with 500 per page covers the whole demo history, so Items[^1] is the newest
        // message.
        var history = await shell.Context.Api.GetConversationHistoryAsync(Demo.Handoff, 1, 500);
        Assert.Equal("Ich sehe mir das an.", history.Items[^1].Content);
        Assert.True(Ui.Shows(view, "Ich sehe mir das an."));
    }

    [AvaloniaFact]
    public async Task R_and_N_switch_the_composer_and_a_note_is_saved_then_deleted()
    {
        var (shell, vm, view) = await OpenAsync(Mine);

        // The key map is checked on its own, and StartNote is then called directly rather than
        // sending the key.
        Assert.Equal(ShortcutAction.Note, KeyboardShortcuts.Map(Key.N, KeyModifiers.None, typing: false, conversationOpen: true));
        vm.StartNote();
        Ui.Flush();
        // Flush lets the mode change reach the note toggle before IsChecked is read.
        Assert.True(Ui.Toggle(view, L.ModeNote).IsChecked);
        vm.DraftText = "Kundin ruft morgen an.";
        Ui.Click(view, L.SaveNoteShort);
        // Until waits for a saved, deletable note, so that a DeleteNote button exists for the
        // later Click.
        await Ui.Until(() => vm.Messages[^1] is { IsNote: true, IsSending: false, CanDelete: true });
        Assert.Contains(await shell.Context.Api.GetNotesAsync(Mine), n => n.Content == "Kundin ruft morgen an.");

        Ui.Click(view, L.DeleteNote);
        await Ui.Until(() => !vm.Messages.Any(m => m.Text == "Kundin ruft morgen an."));
        Assert.DoesNotContain(await shell.Context.Api.GetNotesAsync(Mine), n => n.Content == "Kundin ruft morgen an.");
        Assert.Equal(ShortcutAction.Reply, KeyboardShortcuts.Map(Key.R, KeyModifiers.None, false, true));
        vm.StartReply();
        Ui.Flush();
        Assert.True(Ui.Toggle(view, L.ModeReply).IsChecked);
    }

    [AvaloniaFact]
    public async Task A_reply_the_server_refused_is_sent_again_with_Retry()
    {
        var (shell, vm, view) = await OpenAsync(Mine);
        // Closing on the server makes the send fail, which brings up the NotSent text and the
        // Retry button.
        await shell.Context.Api.CloseConversationAsync(Mine);

        vm.DraftText = "Noch eine Frage?";
        Ui.Click(view, L.SendShort);
        await Ui.Until(() => vm.Messages[^1].IsFailed);
        Assert.True(Ui.Shows(view, L.NotSent));
        await shell.Context.Api.ReopenConversationAsync(Mine);
        Ui.Click(view, L.RetrySend);

        await Ui.Until(() => vm.Messages[^1].IsSent);
        Assert.Equal("Noch eine Frage?", (await shell.Context.Api.GetConversationHistoryAsync(Mine, 1, 500)).Items[^1].Content);
    }

    [AvaloniaFact]
    public async Task Take_over_and_hand_back_to_the_AI()
    {
        var (shell, vm, view) = await OpenAsync();

        Ui.Click(view, L.TakeOver);
        await Ui.Until(() => vm.OffersResumeAi);
        // Taking over assigns the demo agent on the server, and resuming the AI must clear
        // AiDisabledAt.
        Assert.Equal(DemoData.AgentId, (await shell.Context.Api.GetConversationAsync(Demo.Handoff)).AssignedUserId);
        Ui.Click(view, L.ResumeAi);

        await Ui.Until(() => vm.IsAiActive);
        Assert.Null((await shell.Context.Api.GetConversationAsync(Demo.Handoff)).AiDisabledAt);
    }

    [AvaloniaFact]
    public async Task Assign_to_me_asks_first_when_a_colleague_has_the_conversation()
    {
        var (shell, vm, view) = await OpenAsync(Colleagues);

        Assert.Equal(ShortcutAction.AssignToMe, KeyboardShortcuts.Map(Key.A, KeyModifiers.None, false, true));
        // The shortcut path only raises a confirmation naming the assigned colleague. The
        // ConfirmAssign click completes it.
        await vm.AssignToMeByShortcutAsync();
        Assert.True(Ui.Shows(view, L.ConfirmAssignQuestion("Tom Richter")));
        Ui.Click(view, L.ConfirmAssign);

        await Ui.Until(() => vm.AssignmentText == L.AssignedToYou);
        Assert.Equal(DemoData.AgentId, (await shell.Context.Api.GetConversationAsync(Colleagues)).AssignedUserId);
    }

    [AvaloniaFact]
    public async Task E_closes_with_an_undo_and_Reopen_opens_a_closed_conversation()
    {
        var (shell, vm, view) = await OpenAsync(Mine);

        Assert.Equal(ShortcutAction.Close, KeyboardShortcuts.Map(Key.E, KeyModifiers.None, false, true));
        // Left unawaited because the close stays pending while the undo offer shows. The Undo
        // click ends it.
        _ = vm.CloseByShortcutAsync();
        await Ui.Until(() => vm.ShowClosedUndo);
        Assert.True(Ui.Shows(view, L.ClosedUndoText));
        Ui.Click(view, L.ContactUndo);
        // IsBusy is awaited as well, so the server call has finished before the status is read.
        await Ui.Until(() => !vm.IsClosed && !vm.IsBusy);
        Assert.Equal("assigned", (await shell.Context.Api.GetConversationAsync(Mine)).Status);

        // A second close, this time from the button, is undone through the Reopen offer, and it
        // must also leave the status assigned.
        Ui.Click(view, L.CloseConversation);
        await Ui.Until(() => vm.OffersReopen);
        Ui.Click(view, L.Reopen);
        await Ui.Until(() => !vm.IsClosed && !vm.IsBusy);
        Assert.Equal("assigned", (await shell.Context.Api.GetConversationAsync(Mine)).Status);
    }

    [AvaloniaFact]
    public async Task The_priority_menu_sets_the_priority()
    {
        var (shell, vm, view) = await OpenAsync(Mine);

        // The priority button's name carries the current priority, so it is found by the name it
        // has while the priority is normal.
        var menu = Ui.OpenFlyout(view, L.PriorityMenu(L.Priority("normal")));
        Ui.Click(menu, L.Priority("urgent"));

        await Ui.Until(() => vm.IsUrgent);
        Assert.Equal("urgent", (await shell.Context.Api.GetConversationAsync(Mine)).Priority);
    }

    [AvaloniaFact]
    public async Task Transfer_to_a_colleague_with_a_note()
    {
        var (shell, vm, view) = await OpenAsync(Mine);

        Ui.Click(view, L.TransferDialogTitle);
        // Team members load after the dialog opens. A member row can only be clicked, by its
        // AutomationName, once that load has ended.
        await Ui.Until(() => !vm.IsTeamLoading);
        Ui.Click(view, vm.TeamMembers.Single(m => m.UserId == DemoData.ColleagueId).AutomationName);
        ConversationViewTests.Named<TextBox>(view, "TransferNoteBox").Text = "Bitte übernehmen";
        Ui.Click(view, L.TransferConfirm);

        await Ui.Until(() => !vm.IsTransferDialogOpen && !vm.IsBusy);
        Assert.Equal(DemoData.ColleagueId, (await shell.Context.Api.GetConversationAsync(Mine)).AssignedUserId);
        // The note is kept as an internal note of the conversation.
        await Ui.Until(() => vm.Messages.Any(m => m.IsNote && m.Text == "Bitte übernehmen"));
    }

    [AvaloniaFact]
    public async Task Transfer_to_a_department_hands_it_to_someone_there()
    {
        var (shell, vm, view) = await OpenAsync(Mine);

        Ui.Click(view, L.TransferDialogTitle);
        // Choosing the Support department must assign the conversation to the demo colleague, as
        // asserted below.
        await Ui.Until(() => vm.ShowDepartments);
        Ui.Click(view, vm.Departments.Single(d => d.Name == "Support").AutomationName);
        Ui.Click(view, L.TransferConfirm);

        await Ui.Until(() => !vm.IsTransferDialogOpen && !vm.IsBusy);
        Assert.Equal(DemoData.ColleagueId, (await shell.Context.Api.GetConversationAsync(Mine)).AssignedUserId);
    }

    [AvaloniaFact]
    public async Task Assign_to_someone_else_from_the_More_menu()
    {
        var (shell, vm, view) = await OpenAsync(Mine);
        // The item is picked by its header from the More button's MenuFlyout. The flyout is shown
        // first, and then the item's command is executed directly.
        var assign = ((MenuFlyout)Named<Button>(view, "MoreButton").Flyout!).Items.OfType<MenuItem>().Single(i => Equals(i.Header, L.AssignOther));

        Named<Button>(view, "MoreButton").Flyout!.ShowAt(view);
        assign.Command!.Execute(null);
        await Ui.Until(() => !vm.IsTeamLoading);
        Ui.Click(view, vm.TeamMembers.Single(m => m.UserId == DemoData.ColleagueId).AutomationName);
        Ui.Click(view, L.AssignOtherConfirm);

        await Ui.Until(() => !vm.IsTransferDialogOpen && !vm.IsBusy);
        Assert.Equal(DemoData.ColleagueId, (await shell.Context.Api.GetConversationAsync(Mine)).AssignedUserId);
    }

    [AvaloniaFact]
    public async Task A_dropped_file_is_uploaded_and_shows_as_a_file_message()
    {
        var (shell, vm, view) = await OpenAsync(Mine);
        // Exactly one control in the view carries a drop command. The command is run with a
        // FileDrop holding one 3000-byte file, as a drop onto that control would run it.
        var target = view.GetLogicalDescendants().OfType<Control>().Single(c => FileDropBehaviors.GetDropCommand(c) is not null);

        FileDropBehaviors.GetDropCommand(target)!.Execute(new FileDrop([new TestFile("bericht.pdf", "application/pdf", new byte[3000])], false));

        await Ui.Until(() => vm.Messages[^1] is { IsOwnFile: true });
        Assert.True(Ui.Shows(view, "bericht.pdf"));
        Assert.Equal("bericht.pdf", (await shell.Context.Api.GetConversationHistoryAsync(Mine, 1, 500)).Items[^1].Content);
    }

    [AvaloniaFact]
    public async Task A_failed_upload_is_retried_from_its_chip_and_another_dismissed()
    {
        var (shell, vm, view) = await OpenAsync(Mine);
        // Each UnreadableOnce fails its first read, so both uploads fail at first, and a later
        // read of either one succeeds.
        shell.Dialogs.Picks.AddRange([new UnreadableOnce("a.pdf"), new UnreadableOnce("b.pdf")]);

        Ui.Click(view, L.AttachFile);
        await Ui.Until(() => vm.Uploads.Items.Count(i => i.IsFailed) == 2);
        // Click takes the last matching button, so Retry and RemoveUpload each act on one chip.
        // The history check below shows that the retried chip was b.pdf.
        Ui.Click(view, L.Retry);
        Ui.Click(view, L.RemoveUpload);

        // The list empties once the retried upload has ended and the other chip has been removed.
        await Ui.Until(() => vm.Uploads.Items.Count == 0);
        Assert.Equal(["b.pdf"], (await shell.Context.Api.GetConversationHistoryAsync(Mine, 1, 500)).Items.Where(m => m.ContentType == "file").Select(m => m.Content));
    }

    [AvaloniaFact]
    public async Task A_visitor_file_is_saved_from_its_card()
    {
        var (shell, vm, view) = await OpenAsync();

        Ui.Click(view, L.SaveFileAs);

        // The wait ends once the test dialog service holds saved bytes. The visitor's file card
        // must then no longer be downloading.
        await Ui.Until(() => shell.Dialogs.Saved!.ToArray().Length > 0);
        Assert.False(vm.Messages.Single(m => m.IsFile).IsDownloading);
    }

    [AvaloniaFact]
    public async Task A_slash_suggestion_and_a_canned_response_go_into_the_draft()
    {
        var (_, vm, view) = await OpenAsync(Mine);
        var composer = Named<TextBox>(view, "ComposerBox");

        // Typing a slash command opens the suggestion list, and Enter puts the chosen entry's text
        // into the composer.
        composer.Text = "/versand";
        await Ui.Until(() => vm.IsSuggestionListOpen);
        composer.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.StartsWith("Innerhalb Deutschlands", composer.Text);

        composer.Text = "";
        // The canned flyout is opened first, then its command loads the items. Click searches
        // inside the flyout's content.
        var canned = Ui.OpenFlyout(view, L.CannedResponses);
        vm.OpenCannedCommand.Execute(null);
        await Ui.Until(() => vm.CannedItems.Count > 0);
        Ui.Click(canned, "Begrüßung");
        Assert.StartsWith("Hallo und danke", vm.DraftText);
    }

    [AvaloniaFact]
    public async Task A_knowledge_article_is_found_previewed_and_inserted()
    {
        var (_, vm, view) = await OpenAsync(Mine);

        var knowledge = Ui.OpenFlyout(view, L.KnowledgeBase);
        // Setting the search box text starts the knowledge search. The article is clicked to
        // preview it and then inserted into the draft.
        vm.OpenKnowledgeCommand.Execute(null);
        Named<TextBox>(knowledge, "KnowledgeSearchBox").Text = "Rückerstattung Fristen";
        await Ui.Until(() => vm.KnowledgeArticles.Count > 0);
        Ui.Click(knowledge, "Rückerstattung: Ablauf und Fristen");
        await Ui.Until(() => vm.HasKnowledgePreview);
        Ui.Click(knowledge, L.KnowledgeInsert);

        Assert.Contains("14 Tagen", vm.DraftText);
    }

    [AvaloniaFact]
    public async Task The_copilot_suggests_with_sources_and_its_cards_apply_copy_and_dismiss()
    {
        var (shell, vm, view) = await OpenAsync();
        // The side panel is shown and the Copilot tab chosen so that the copilot buttons are
        // visible for Click.
        Ui.Click(view, L.SidePanelShow);
        Ui.Click(view, L.Copilot);

        Ui.Click(view, L.CopilotSuggest);
        // Each copilot action adds one card, so counts are the check: suggest 1, summarize 2,
        // sentiment 3, improve 4. Dismissing one brings the count back to 3.
        await Ui.Until(() => vm.CopilotCards.Count == 1 && !vm.IsCopilotThinking);
        Ui.Click(view, L.CopilotApply);
        Assert.Equal(vm.CopilotCards[0].Text, vm.DraftText);
        Ui.Click(view, L.CopilotCopy);
        // Copy goes to the test shell's clipboard. Clicking the card's first source must then open
        // its preview.
        await Ui.Until(() => shell.Clipboard.Text == vm.DraftText);
        Ui.Click(view, vm.CopilotCards[0].Sources[0].AccessibleName);
        await Ui.Until(() => vm.HasCopilotSourcePreview);

        Ui.Click(view, L.CopilotSummarize);
        await Ui.Until(() => vm.CopilotCards.Count == 2 && !vm.IsCopilotThinking);
        Ui.Click(view, L.CopilotSentiment);
        await Ui.Until(() => vm.CopilotCards.Count == 3 && !vm.IsCopilotThinking);
        // Improve is a button with a MenuFlyout of tones. Its first item is run with its own
        // command parameter.
        var improve = view.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, L.CopilotImprove));
        improve.Flyout!.ShowAt(improve);
        Ui.Flush();
        var formal = ((MenuFlyout)improve.Flyout).Items.OfType<MenuItem>().First();
        formal.Command!.Execute(formal.CommandParameter);
        await Ui.Until(() => vm.CopilotCards.Count == 4 && !vm.IsCopilotThinking);
        Ui.Click(view, L.CopilotDismiss);
        Assert.Equal(3, vm.CopilotCards.Count);
    }

    [AvaloniaFact]
    public async Task A_reaction_chosen_under_a_message_reaches_the_server_and_shows()
    {
        var (shell, vm, view) = await OpenAsync();
        // The last reactable message. OpenFlyout likewise takes the last visible React button.
        var message = vm.Messages.Last(m => m.CanReact);

        var options = Ui.OpenFlyout(view, L.React);
        Ui.Click(options, L.ReactionName(ReactionKeys.Heart));

        await Ui.Until(() => message.Reactions.Any(r => r.ReactedByMe));
        var history = await shell.Context.Api.GetConversationHistoryAsync(Demo.Handoff, 1, 500);
        // The history's reactions are keyed by message id, and this message must hold exactly one
        // reaction, made by the agent.
        Assert.True(Assert.Single(history.Reactions[message.Id]).ReactedByMe);
    }

    [AvaloniaFact]
    public async Task Read_receipts_typing_and_the_AI_stream_arrive_through_the_router()
    {
        var (shell, vm, view) = await OpenAsync(Mine);
        // A router over a fresh InboxViewModel that reports vm as the open conversation. It
        // delivers realtime events to the pane.
        var router = new RealtimeEventRouter(new InboxViewModel(shell.Context, _ => { }), () => vm, () => { });
        vm.DraftText = "Hat es geklappt?";
        Ui.Click(view, L.SendShort);
        await Ui.Until(() => vm.Messages[^1].IsSent);

        // Four events in one batch: a read receipt naming the message just sent, the visitor
        // starting to type, the AI stream starting, and its first text.
        router.Route([
            Event("message.read", $$"""{"conversation_id":"{{Mine}}","message_ids":["{{vm.Messages[^1].Id}}"]}"""),
            Event("typing.start", $$"""{"conversation_id":"{{Mine}}","sender_type":"visitor","sender_id":"v-1003"}"""),
            Event("ai.stream.start", $$"""{"conversation_id":"{{Mine}}"}"""),
            Event("ai.stream.delta", $$"""{"conversation_id":"{{Mine}}","content":"Einen Moment"}"""),
        ]);

        Assert.True(Ui.Shows(view, L.ReadByVisitor));
        Assert.True(Ui.Shows(view, vm.TypingText!));
        Assert.True(Ui.Shows(view, "Einen Moment"));
    }

    [AvaloniaFact]
    public async Task Translation_is_switched_on_run_now_and_shown_or_not_per_message()
    {
        var (shell, vm, view) = await OpenAsync();
        Ui.Click(view, L.SidePanelShow);

        // The side panel's only ToggleSwitch turns translation on through its command. Until waits
        // until the server call has ended.
        view.GetLogicalDescendants().OfType<ToggleSwitch>().Single().Command!.Execute(null);
        await Ui.Until(() => vm.TranslationEnabled && !vm.IsTranslationBusy);
        Assert.True(vm.RedetectLanguageCommand.CanExecute(null));
        Ui.Click(view, L.TranslateNow);

        await Ui.Until(() => vm.HasTranslationResult);
        Assert.True((await shell.Context.Api.GetConversationAsync(Demo.Handoff)).TranslationEnabled);
        Assert.True(Ui.Shows(view, vm.TranslationResult!));

        var visitor = vm.Messages.First(m => m.IsOtherBubble);
        // A translated event for the first visitor message, in the agent's language, makes the
        // view show the translation. Show original brings back the message's own text.
        new RealtimeEventRouter(new InboxViewModel(shell.Context, _ => { }), () => vm, () => { }).Route([Event("message.translated",
            $$"""{"conversation_id":"{{Demo.Handoff}}","message_id":"{{visitor.Id}}","target":"{{shell.Context.Me.Language}}","content":"About my last invoice."}""")]);
        Assert.True(Ui.Shows(view, "About my last invoice."));
        Ui.Click(view, L.ShowOriginal);
        Assert.True(Ui.Shows(view, visitor.Text!));
    }

    [AvaloniaFact]
    public async Task Dictation_records_until_Finish_and_puts_the_words_into_the_draft()
    {
        // Fake clock: advancing it 3 s gives the recording a length without any real waiting.
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var (_, vm, view) = await OpenAsync(Mine, clock);

        Ui.Click(view, L.DictationStart);
        await Ui.Until(() => vm.IsDictating);
        clock.Advance(TimeSpan.FromSeconds(3));
        Ui.Click(view, L.DictationFinish);

        await Ui.Until(() => vm.DraftText.Length > 0);
        Assert.False(vm.ShowDictationRow);
    }

    [AvaloniaFact]
    public async Task The_details_show_the_visitor_session_and_create_and_open_the_contact()
    {
        var (shell, vm, view) = await OpenAsync("c0a80001-0000-4000-8000-000000000004");
        Contact? opened = null;
        // Captures the contact that the view model asks to open in the contact area.
        vm.ContactAreaRequested += (_, contact) => opened = contact;

        Ui.Click(view, L.SidePanelShow);
        await Ui.Until(() => vm.HasNoContact && vm.HasVisitorSession);
        Assert.True(Ui.Shows(view, vm.VisitorSessionTitle));
        vm.NewContactEmail = "sabine.roth@example.com";
        Ui.Click(view, L.ContactCreate);
        await Ui.Until(() => vm.HasContact);
        Ui.Click(view, L.ContactOpenInArea);

        Assert.Equal("sabine.roth@example.com", opened?.Email);
    }

    [AvaloniaFact]
    public async Task The_conversation_is_shared_to_a_team_channel_from_the_More_menu()
    {
        var (shell, vm, view) = await OpenAsync(Mine);
        // The More menu's first item. Raising its Click event opens the team share flyout attached
        // to TeamShareAnchor.
        var share = ((MenuFlyout)Named<Button>(view, "MoreButton").Flyout!).Items.OfType<MenuItem>().First();

        share.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        await Ui.Until(() => vm.TeamShareChannels.Count > 0);
        var flyout = (Control)((Flyout)FlyoutBase.GetAttachedFlyout(Named<Panel>(view, "TeamShareAnchor"))!).Content!;
        Assert.True(flyout.IsEffectivelyVisible);
        Ui.Click(flyout, "Support-Team");
        // Choosing a channel must mark exactly one row in the flyout.
        Assert.Single(flyout.GetLogicalDescendants().OfType<Border>(), row => row.Classes.Contains("marked"));
        Ui.Click(flyout, L.TeamShareSend);

        await Ui.Until(() => vm.HasTeamShareResult);
        var messages = await shell.Context.Api.GetTeamMessagesAsync("tc-support");
        Assert.Contains(messages.Items, m => m.ConversationId == Mine);
    }

    [AvaloniaFact]
    public async Task A_narrow_view_lays_the_side_pane_over_the_messages_and_Escape_closes_it()
    {
        var (_, vm, view) = await OpenAsync(Mine);
        ((Window)view.Parent!).Width = 700;
        Ui.Click(view, L.SidePanelShow);
        var pane = Named<Border>(view, "SidePane");
        Assert.Contains("overlay", pane.Classes);

        pane.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });

        Assert.False(vm.IsSidePanelOpen);
        Assert.False(pane.IsVisible);
    }

    /// <summary>
    /// Builds a RealtimeEvent from an event name and the root of the parsed JSON payload.
    /// </summary>
    private static RealtimeEvent Event(string name, string json) => new(name, JsonDocument.Parse(json).RootElement, null);

    /// <summary>
    /// Demo conversation ids: one assigned to the agent, one to a colleague, as the tests assert.
    /// </summary>
    internal const string Mine = "c0a80001-0000-4000-8000-000000000003";
    internal const string Colleagues = "c0a80001-0000-4000-8000-000000000008";

    /// <summary>
    /// The optional time provider goes into the shell. The window is shown before loading so the
    /// view is laid out and bound, and the final Flush settles what loading queued.
    /// </summary>
    internal static async Task<(TestShell Shell, ConversationViewModel Vm, ConversationView View)> OpenAsync(
        string id = Demo.Handoff, TimeProvider? time = null)
    {
        var shell = await TestShell.AgentAsync(time);
        var vm = new ConversationViewModel(id, shell.Context, _ => { });
        var view = new ConversationView { DataContext = vm };
        new Window { Width = 1280, Height = 900, Content = view }.Show();
        await vm.LoadAsync();
        Ui.Flush();
        return (shell, vm, view);
    }

    /// <summary>A file that cannot be read the first time, as one still locked by another program.</summary>
    private sealed class UnreadableOnce(string name) : IPickedFile
    {
        /// <summary>
        /// Set to true inside the exception's message expression. So the first OpenReadAsync throws
        /// an IOException, and each later call returns 100 zero bytes.
        /// </summary>
        private bool _tried;
        public string Name => name;
        public string MimeType => "application/pdf";
        public long Size => 100;
        public Task<Stream> OpenReadAsync() =>
            _tried ? Task.FromResult<Stream>(new MemoryStream(new byte[100])) : Task.FromException<Stream>(new IOException((_tried = true).ToString()));
    }

    /// <summary>
    /// Single: exactly one control of that type must have the name in the logical tree, or the test
    /// fails here.
    /// </summary>
    internal static T Named<T>(Control root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().Single(c => c.Name == name);
}

/// <summary>Driving a built view as the user would.</summary>
internal static class Ui
{
    /// <summary>Runs what is queued on the UI thread and lays the windows out.</summary>
    public static void Flush()
    {
        // Runs queued jobs, forces a render tick so layout runs, then runs what that tick queued.
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Waits for the demo server's answers to come back to the UI thread.</summary>
    public static async Task Until(Func<bool> condition)
    {
        // At most 300 rounds of flush and a 10 ms delay, about three seconds plus flush time. The
        // final assert fails the test if the condition never held.
        for (var i = 0; i < 300 && !condition(); i++)
        {
            Flush();
            await Task.Delay(10);
        }
        Assert.True(condition());
    }

    /// <summary>Whether the view shows the text, laid out as it is now.</summary>
    public static bool Shows(Control root, string text)
    {
        Flush();
        // Only visual-tree TextBlocks that are effectively visible and match the text exactly
        // count, so hidden text does not.
        return root.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text && t.IsEffectivelyVisible);
    }

    public static ToggleButton Toggle(Control root, string text) =>
        root.GetLogicalDescendants().OfType<ToggleButton>().First(b => Equals(b.Content, text));

    /// <summary>Opens the flyout of the (last) visible button with that text or name and returns its content.</summary>
    public static Control OpenFlyout(Control root, string text)
    {
        // Takes the last visible button whose content or automation name equals the text. Last
        // throws if none matches.
        var button = root.GetLogicalDescendants().OfType<Button>()
            .Last(b => b.IsEffectivelyVisible && (Equals(b.Content, text) || Avalonia.Automation.AutomationProperties.GetName(b) == text));
        button.Flyout!.ShowAt(button);
        Flush();
        return (Control)((Flyout)button.Flyout).Content!;
    }

    /// <summary>Clicks the (last, newest) visible button with that text or name, as a pointer or a
    /// screen reader would.</summary>
    public static void Click(Control root, string text)
    {
        Flush();
        var button = root.GetLogicalDescendants().OfType<Button>()
            .Last(b => b.IsEffectivelyVisible && (Equals(b.Content, text) || Avalonia.Automation.AutomationProperties.GetName(b) == text));
        // A disabled button fails the test, with the text as the message, instead of being
        // clicked.
        Assert.True(button.IsEffectivelyEnabled, text);
        // Uses the automation peer's Invoke where the peer offers it. Otherwise it runs the
        // button's command with its parameter, and failing both it toggles through the peer.
        var peer = ControlAutomationPeer.CreatePeerForElement(button);
        if (peer is IInvokeProvider invoke)
            invoke.Invoke();
        else if (button.Command is { } command)
            command.Execute(button.CommandParameter);
        else
            ((IToggleProvider)peer).Toggle();
        Flush();
    }
}
